using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace Zenvitor.VideoConverter.Resources
{
    /// <summary>
    /// 语言信息
    /// </summary>
    [XmlRoot(ElementName = "Product")]
    public class LanguageInfo : IEquatable<LanguageInfo>
    {
        /// <summary>
        /// 名称
        /// </summary>
        [XmlIgnore]
        public string Name;

        /// <summary>
        /// 图片
        /// </summary>
        [XmlIgnore]
        public Image Image;

        /// <summary>
        /// 语言名称
        /// </summary>
        [XmlAttribute]
        public string LangName;

        /// <summary>
        /// 全名
        /// </summary>
        [XmlAttribute]
        public string FullName;

        /// <summary>
        /// 语言标识
        /// </summary>
        [XmlAttribute]
        public string LangCode;

        /// <summary>
        /// 语言项集合
        /// </summary>
        [XmlElement(ElementName = "item")]
        public LanguageItem[] Items;

        /// <summary>
        /// 信息项集合
        /// </summary>
        [XmlElement(ElementName = "information")]
        public LanguageItem[] Informations;

        [XmlIgnore]
        internal Dictionary<string, string> Cache { get; set; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(LanguageInfo other)
        {
            if (ReferenceEquals(null, other))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Equality uses only Name and LangName, compared case-sensitively; the items are
            // ignored. Two loads of the same pack therefore compare equal, which lets a selection
            // survive a Refresh that rebuilds Langs.
            return string.Equals(Name, other.Name) && string.Equals(LangName, other.LangName);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The exact runtime type must match, so an instance of a derived type never equals a
            // base instance.
            if (obj.GetType() != GetType())
                return false;

            return Equals((LanguageInfo)obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode()
        {
            unchecked
            {
                // This hashes the same two fields that Equals compares, so equal objects always
                // get equal hashes. The result is hash(Name) * 397 ^ hash(LangName), wrapping on
                // overflow; a null field counts as 0. Name is assigned after deserialization, so
                // set it before putting an instance in a hash-based collection.
                return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ (LangName != null ? LangName.GetHashCode() : 0);
            }
        }

        public static bool operator ==(LanguageInfo left, LanguageInfo right)
        {
            // This calls the static object.Equals, not ==, so it does not recurse. Two nulls are
            // equal, and one null is unequal to anything else.
            return Equals(left, right);
        }

        public static bool operator !=(LanguageInfo left, LanguageInfo right)
        {
            return !Equals(left, right);
        }
    }
}
