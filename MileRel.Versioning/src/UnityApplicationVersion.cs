using System;
using System.Globalization;
using UnityEngine;

namespace MileRel.Versioning
{
    /// <summary>
    /// Unity serializes only versionString; the Version object is rebuilt from that string on
    /// demand, so both must describe the same number.
    /// </summary>
    [Serializable]
    public struct UnityApplicationVersion : ICloneable, IComparable, IComparable<UnityApplicationVersion>, IEquatable<UnityApplicationVersion>, ISerializationCallbackReceiver
    {
        /// <summary>
        /// The seperator used to parse a version string.
        /// </summary>
        private static readonly char VersionSeperator = '.';

        /// <summary>
        /// The seperator trimmed from the ends of a version string.
        /// </summary>
        private static readonly char PrereleaseSeperator = '-';

        /// <summary>
        /// Valid characters that are used as the version number is parsed.
        /// </summary>
        private static readonly char[] TrailingVersionCharacters = new[] { VersionSeperator, PrereleaseSeperator };

        /// <summary>
        /// Shortened version of Version(0, 0).
        /// </summary>
        public static UnityApplicationVersion Zero = new UnityApplicationVersion();

        /// <summary>
        /// Initializes a new instance of the UnityApplicationVersion structure using the values
        /// from the Application.version string.
        /// </summary>
        public static UnityApplicationVersion Current => new UnityApplicationVersion(Application.version);

        /// <summary>
        /// The version number value as a string.
        /// If this field is left empty, then a new Version will be instantiated with default values,
        /// and the version number string will be populated.
        /// </summary>
        [SerializeField, HideInInspector]
        private string versionString;

        /// <summary>
        /// The underlying version number.
        /// </summary>
        private Version version;

        /// <summary>
        /// The underlying version number.
        /// </summary>
        public Version Version
        {
            get
            {
                // The cache is null on a default instance and after deserialization, so it is
                // rebuilt here from the serialized string.
                if (version == null)
                {
                    // A default or empty instance resolves to 0.0.
                    if (string.IsNullOrEmpty(versionString))
                    {
                        version = new Version();
                    }
                    else
                    {
                        // Throws if the stored string is not a valid version, for example "1" or
                        // "a.b".
                        version = new Version(versionString);
                    }
                }

                return version;
            }

            set
            {
                // A null value becomes 0.0, and the string is rewritten so serialization sees the
                // same number.
                version = value ?? new Version();
                versionString = version.ToString();
            }
        }

        /// <summary>
        /// Major version number.
        /// </summary>
        public int Major
        {
            get => Version.Major;
            set
            {
                // Skips rebuilding when nothing changes.
                if (value == Version.Major) { return; }

                // GetValidVersion clamps a negative major or minor to 0, so Major = -3 on 1.2
                // gives 0.2.
                Version = GetValidVersion(value, Version.Minor, Version.Build, Version.Revision);
            }
        }

        /// <summary>
        /// Minor version number.
        /// </summary>
        public int Minor
        {
            get => Version.Minor;
            set
            {
                if (value == Version.Minor) { return; }

                Version = GetValidVersion(Version.Major, value, Version.Build, Version.Revision);
            }
        }

        /// <summary>
        /// Build version number.
        /// </summary>
        public int Build
        {
            get => Version.Build;
            set
            {
                if (value == Version.Build) { return; }

                var revision = value < 0 ? -1 : Version.Revision;
                Version = GetValidVersion(Version.Major, Version.Minor, value, revision);
            }
        }

        /// <summary>
        /// Revision version number.
        /// </summary>
        public int Revision
        {
            get => Version.Revision;
            set
            {
                if (value == Version.Revision) { return; }

                // A revision needs a build, so an undefined build becomes 0: 1.2 with Revision = 5
                // becomes 1.2.0.5. A negative revision keeps that build, so 1.2 gives 1.2.0.
                var build = Math.Max(0, Version.Build);
                Version = GetValidVersion(Version.Major, Version.Minor, build, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the UnityApplicationVersion structure by parsing the specified version string.
        /// </summary>
        public UnityApplicationVersion(string version)
            : this(Parse(version).Version)
        {
        }

        /// <summary>
        /// Initializes a new instance of the UnityApplicationVersion structure by using the values
        /// from the provided Version.
        /// </summary>
        public UnityApplicationVersion(Version version)
        {
            // A null version becomes 0.0, and the string is set at once so an unserialized
            // instance still round-trips.
            this.version = version ?? new Version();
            versionString = this.version.ToString();
        }

        /// <summary>
        /// Initializes a new instance of the UnityApplicationVersion structure by parsing the specified float value.
        /// </summary>
        public UnityApplicationVersion(float version)
            : this(version.ToString(CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// Initializes a new instance of the UnityApplicationVersion structure using the specified major, minor.
        /// </summary>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="build">The build version number.</param>
        /// <param name="revision">The revision version number.</param>
        public UnityApplicationVersion(int major, int minor = 0, int build = -1, int revision = -1)
            : this(GetValidVersion(major, minor, build, revision))
        {
        }

        /// <summary>
        /// Converts the value of the current Version object to its equivalent string representation.
        /// </summary>
        /// <returns>
        /// The string representation of the values of the major revision and build components of the current Version object, as depicted in the following format.
        /// Each component is separated by a period character ('.'). Square brackets ('[' and ']') indicate a component that will not appear in the return value if the component is not defined:
        /// major.minor[.build[.revision]]
        /// For example, if you create a Version object using the constructor Version(1,1,), the returned string is "1.1".
        /// </returns>
        public override string ToString()
        {
            return Version.ToString();
        }

        /// <summary>
        /// Parses the string and returns a <see cref="UnityApplicationVersion"/> object.
        /// If the version string contains no version separator, a minor version number of 0 is appended.
        /// </summary>
        /// <param name="version">The version string.</param>
        /// <returns>A new instance of the <see cref="UnityApplicationVersion"/> object with the parsed version number.</returns>
        /// <exception cref="ArgumentException">If the version string does not contain valid parameters.</exception>
        public static UnityApplicationVersion Parse(string version)
        {
            // System.Version needs at least two components, so a bare number gets a minor of 0:
            // "5" becomes "5.0". The same path turns a float of 2f, formatted as "2", into 2.0.
            if (version != null && !version.Contains(VersionSeperator))
            {
                version = string.Join(VersionSeperator, version, 0);
            }

            // Separators are trimmed only after the check above.
            version = SanitizeString(version);
            // Throws ArgumentException, FormatException or OverflowException for bad input; the
            // result converts implicitly through the Version operator.
            return Version.Parse(version);
        }

        /// <summary>
        /// Tries to convert the <paramref name="version"/> string to a new <see cref="UnityApplicationVersion"/> object.
        /// </summary>
        /// <param name="version">The string version number.</param>
        /// <param name="unityVersion">when the method returns, contains the instance of the <see cref="UnityApplicationVersion"/> object that was created, if successful.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public static bool TryParse(string version, out UnityApplicationVersion unityVersion)
        {
            // On failure the out value is the default instance, which reads as 0.0.
            unityVersion = new UnityApplicationVersion();

            // The same minor of 0 as Parse, so "5" reads as 5.0 here too.
            if (version != null && !version.Contains(VersionSeperator))
            {
                version = string.Join(VersionSeperator, version, 0);
            }
            version = SanitizeString(version);
            if (!Version.TryParse(version, out var nativeVersion)) { return false; }

            unityVersion = nativeVersion;
            return true;
        }

        private static string SanitizeString(string value)
        {
            // Null is treated as empty, so it fails to parse instead of throwing here.
            value = value ?? string.Empty;
            // Whitespace goes first so that separators behind spaces are reached: " -1.2. "
            // becomes "1.2".
            return value.Trim()
                        .Trim(TrailingVersionCharacters);
        }

        /// <summary>
        /// Negative build and revision values mean "not defined" and drop those components. A
        /// revision of 0 or more requires a build of 0 or more, or the Version constructor throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Version GetValidVersion(int major, int minor, int build, int revision)
        {
            major = Mathf.Max(0, major);
            minor = Mathf.Max(0, minor);

            if (revision >= 0)
            {
                return new Version(major, minor, build, revision);
            }
            if (build >= 0)
            {
                return new Version(major, minor, build);
            }
            return new Version(major, minor);
        }

        /// <summary>
        /// Returns the hash code for this UnityApplicationVersion struct.
        /// For more information, refer to https://msdn.microsoft.com/en-us/library/system.object.gethashcode.aspx.
        /// </summary>
        /// <returns>hash code for this Version</returns>
        public override int GetHashCode()
        {
            // Delegates to Version, so versions that compare equal also hash equally.
            return Version.GetHashCode();
        }

        #region ICloneable implementation

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The clone.</returns>
        public object Clone()
        {
            return new UnityApplicationVersion(Version);
        }
        #endregion

        #region IComparable implementation

        /// <summary>
        /// Implementation of IComparable.CompareTo. 
        /// Used for system classes like ArrayList.
        /// Throws ArgumentException when obj is not the same type as this object.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is UnityApplicationVersion other) { return CompareTo(other); }

            // Version.CompareTo(object) accepts a Version or null (null sorts lower) and throws
            // ArgumentException for any other type.
            return Version.CompareTo(obj);
        }

        public int CompareTo(UnityApplicationVersion other)
        {
            return Version.CompareTo(other.Version);
        }
        #endregion

        #region Equality comparison

        public override bool Equals(object obj)
        {
            if (obj is UnityApplicationVersion other) { return Equals(other); }

            // A plain System.Version with the same components also counts as equal.
            return Version.Equals(obj);
        }

        public bool Equals(UnityApplicationVersion other)
        {
            return Version.Equals(other.Version);
        }
        #endregion

        #region ISerializationCallbackReceiver callbacks

        public void OnBeforeSerialize()
        {
            // Reading Version here turns an empty instance into 0.0 before it is written.
            versionString = Version.ToString();
        }

        public void OnAfterDeserialize()
        {
            if (!string.IsNullOrEmpty(versionString))
            {
                // An empty string leaves the cache alone, and the getter falls back to 0.0. A
                // malformed string throws here.
                version = Version.Parse(versionString);
            }
        }
        #endregion

        #region Explicit/implicit operators

        // Converted to.
        public static implicit operator Version(UnityApplicationVersion version)
        {
            return version.Version;
        }

        public static implicit operator string(UnityApplicationVersion version)
        {
            return version.ToString();
        }

        // Converted from.
        public static implicit operator UnityApplicationVersion(Version version)
        {
            return new UnityApplicationVersion(version);
        }

        public static implicit operator UnityApplicationVersion(string version)
        {
            return new UnityApplicationVersion(version);
        }

        public static implicit operator UnityApplicationVersion(float version)
        {
            return new UnityApplicationVersion(version);
        }
        #endregion

        #region Operators (common math operators)

        // Equality/in-Equality.
        public static bool operator ==(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return version1.Equals(version2);
        }

        public static bool operator !=(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return !(version1 == version2);
        }

        // Less-than/Greater-than.
        public static bool operator <=(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return version1.Version <= version2.Version;
        }

        public static bool operator >=(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return version1.Version >= version2.Version;
        }

        public static bool operator <(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return version1.Version < version2.Version;
        }

        public static bool operator >(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            return version1.Version > version2.Version;
        }

        // Math operators.
        public static UnityApplicationVersion operator +(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            // Adds component by component. Major and minor results below zero are clamped to 0,
            // and build or revision results below zero drop that component: 1.2 + 0.1 gives 1.3.
            return new UnityApplicationVersion(version1.Major + version2.Major, version1.Minor + version2.Minor, Part(version1.Build, version2.Build, (a, b) => a + b), Part(version1.Revision, version2.Revision, (a, b) => a + b));
        }

        public static UnityApplicationVersion operator -(UnityApplicationVersion version1, UnityApplicationVersion version2)
        {
            // Subtracts component by component with the same clamping: 1.0 - 2.0 gives 0.0, not
            // -1.0.
            return new UnityApplicationVersion(version1.Major - version2.Major, version1.Minor - version2.Minor, Part(version1.Build, version2.Build, (a, b) => a - b), Part(version1.Revision, version2.Revision, (a, b) => a - b));
        }

        public static UnityApplicationVersion operator *(UnityApplicationVersion version1, int rhs)
        {
            // A negative factor is treated as 0, so the result is 0.0.
            rhs = Mathf.Max(0, rhs);
            return new UnityApplicationVersion(version1.Major * rhs, version1.Minor * rhs, Part(version1.Build, -1, (a, b) => a * rhs), Part(version1.Revision, -1, (a, b) => a * rhs));
        }

        public static UnityApplicationVersion operator /(UnityApplicationVersion version1, int rhs)
        {
            // A negative divisor is treated as 0.
            rhs = Mathf.Max(0, rhs);
            return new UnityApplicationVersion(version1.Major / rhs, version1.Minor / rhs, Part(version1.Build, -1, (a, b) => a / rhs), Part(version1.Revision, -1, (a, b) => a / rhs));
        }

        /// <summary>
        /// An undefined (negative) build or revision stays undefined when neither side defines it,
        /// and counts as 0 otherwise: 1.2 + 0.0.0.4 gives 1.2.0.4.
        /// </summary>
        private static int Part(int lhs, int rhs, Func<int, int, int> op)
        {
            return lhs < 0 && rhs < 0 ? -1 : op(Math.Max(0, lhs), Math.Max(0, rhs));
        }
        #endregion
    }
}
