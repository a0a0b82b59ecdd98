// Namespaces the player's files name in their usings; none of their types is used.
namespace WinSizeControl
{
}

namespace Zenvitor.Infrastructure.Utility.Helper
{
}
