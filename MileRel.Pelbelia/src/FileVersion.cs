/*
 * A major.minor version value that can be ordered, compared for equality, printed as "major.minor"
 * and turned into a float. Ordering compares the major number first and uses the minor only to
 * break ties.
 */
using System;
using UnityEngine;

namespace MileRel.Pelbelia
{
    [Serializable]
    public struct FileVersion : IEquatable<FileVersion>
    {
        public int MajorVersion;
        public int MinorVersion;

        public FileVersion(int majorVersion, int minorVersion)
        {
            this.MajorVersion = majorVersion;
            this.MinorVersion = minorVersion;
        }


        public override string ToString()
        {
            // The minor is printed without padding, so 1.5 and 1.50 are different versions and
            // print differently.
            return $"{MajorVersion}.{MinorVersion}";
        }


        // Comparison operators
        public static bool operator <(FileVersion lhs, FileVersion rhs)
        {
            // Example: 2.0 < 1.9 is false because the majors differ (2 > 1), while 1.2 < 1.10 is
            // true because the majors tie and 2 < 10.
            return lhs.MajorVersion < rhs.MajorVersion
                   || lhs.MajorVersion == rhs.MajorVersion && lhs.MinorVersion < rhs.MinorVersion;
        }


        public static bool operator <=(FileVersion lhs, FileVersion rhs)
        {
            return lhs.MajorVersion < rhs.MajorVersion
                   || lhs.MajorVersion == rhs.MajorVersion && lhs.MinorVersion <= rhs.MinorVersion;
        }


        public static bool operator >(FileVersion lhs, FileVersion rhs)
        {
            return lhs.MajorVersion > rhs.MajorVersion
                   || lhs.MajorVersion == rhs.MajorVersion && lhs.MinorVersion > rhs.MinorVersion;
        }

        public static bool operator >=(FileVersion lhs, FileVersion rhs)
        {
            return lhs.MajorVersion > rhs.MajorVersion
                   || lhs.MajorVersion == rhs.MajorVersion && lhs.MinorVersion >= rhs.MinorVersion;
        }

        public static bool operator ==(FileVersion lhs, FileVersion rhs)
        {
            // Both equality operators use the typed Equals, so no boxing happens.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(FileVersion lhs, FileVersion rhs)
        {
            return !lhs.Equals(rhs);
        }
        
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Gives false for null or any other type, and unboxes only a FileVersion.
            return obj is FileVersion other && Equals(other);
        }

        public bool Equals(FileVersion other)
        {
            // This matches the ordering operators: two versions are equal exactly when neither is
            // less than the other.
            return MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion;
        }

        public float ToFloat()
        {
            // The minor takes two decimal places, so the floats keep the versions' order for
            // minors up to 99: 1.9 gives 1.09 and 1.10 gives 1.1.
            return MajorVersion + MinorVersion / 100f;
        }
    }
}
