/*
 * A pack read from a "Zenvitor" root of item entries, with an optional Cache that the Get
 * extension checks first.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenvitor.VideoConverter.Resources
{
    /// <summary>
    /// 录制语言信息
    /// </summary>
    [XmlRoot(ElementName = "Zenvitor")]
    public class RecordLanguageInfo
    {
        [XmlElement(ElementName = "item")]
        public LanguageItem[] Items;

        [XmlIgnore]
        public Dictionary<string, string> Cache { get; set; }
    }
}
