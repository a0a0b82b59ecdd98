using System;
using System.Xml.Serialization;

namespace Zenvitor.VideoConverter.Resources
{
    /// <summary>
    /// 语言项
    /// </summary>
    public class LanguageItem : IEquatable<LanguageItem>
    {
        /// <summary>
        /// 名称
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        public string Name;

        /// <summary>
        /// 语言值
        /// </summary>
        [XmlText]
        public string Value;

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(LanguageItem other)
        {
            if (ReferenceEquals(null, other))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Only the name decides equality, and the comparison is case-sensitive, while the
            // lookups in Languages ignore case. "Title" and "title" are different items here but
            // collide in a lookup.
            return string.Equals(Name, other.Name);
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

            if (obj.GetType() != GetType())
                return false;

            return Equals((LanguageItem)obj);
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
            // A null name hashes to 0, matching Equals, which treats two null names as equal.
            if (Name == null)
                return 0;

            return Name.GetHashCode();
        }

        public static bool operator ==(LanguageItem left, LanguageItem right)
        {
            // This goes through the static object.Equals, so null operands need no extra check and
            // == does not recurse.
            return Equals(left, right);
        }

        public static bool operator !=(LanguageItem left, LanguageItem right)
        {
            return !Equals(left, right);
        }
    }
}
