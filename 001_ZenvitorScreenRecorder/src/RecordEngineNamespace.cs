// Temporary: declares the namespace of the recording engine (issue 7's stand-in in stubs/) so that
// VidoeFileMgr.cs's `using Zenvitor.Utils.Record;` compiles before that engine is merged. It holds no
// type; delete this file once the engine is in.
namespace Zenvitor.Utils.Record
{
}
