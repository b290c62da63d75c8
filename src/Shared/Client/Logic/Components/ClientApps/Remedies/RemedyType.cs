/*
 * Remedy kind backed by a string. Each static property returns a new instance. Compare with
 * Equals, which matches on Value, not with ==, which compares references for this class.
 */
using System;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies {
    public class RemedyType {
        private RemedyType(string value) {
            this.Value = value;
        }

        public string Value { get; }

        public static RemedyType DisplayMessage {
            get { return new RemedyType("DisplayMessage"); }
        }

        public static RemedyType Otp {
            get { return new RemedyType("OtpAuthentication"); }
        }

        public static RemedyType Password {
            get { return new RemedyType("PasswordAuthentication"); }
        }

        public static RemedyType Reason {
            get { return new RemedyType("Reason"); }
        }

        public static RemedyType Unknown {
            get { return new RemedyType("Unknown"); }
        }

        public bool IsDisplayMessage() {
            return this.Value == RemedyType.DisplayMessage.Value;
        }

        public static RemedyType GetRemedyType(ClientAppRemedy appRemedy) {
            return GetRemedyType(appRemedy.Type);
        }

        /// <summary>
        /// Matches the type string exactly and case-sensitively; any other string, null included,
        /// gives Unknown. For example, "otpAuthentication" yields Unknown.
        /// </summary>
        public static RemedyType GetRemedyType(string type) {
            switch (type) {
                case "DisplayMessage":
                    return RemedyType.DisplayMessage;
                case "OtpAuthentication":
                    return RemedyType.Otp;
                case "Reason":
                    return RemedyType.Reason;
                case "PasswordAuthentication":
                    return RemedyType.Password;
                default:
                    return RemedyType.Unknown;
            }
        }

        public override bool Equals(object obj) {
            var remedyType = obj as RemedyType;
            return remedyType != null && remedyType.Value == this.Value;
        }

        /// <summary>
        /// Hashes Value, so instances that Equals treats as equal land in the same bucket.
        /// </summary>
        public override int GetHashCode() {
            return Value?.GetHashCode() ?? 0;
        }
    }
}
