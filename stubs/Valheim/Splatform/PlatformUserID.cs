// Stand-in for the platform layer's user id: who wrote something (a pin's author), as a platform id string.
using System;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = new PlatformUserID("");

        public string m_id;

        public PlatformUserID(string id)
        {
            m_id = id ?? "";
        }

        public bool IsValid => !string.IsNullOrEmpty(m_id);

        public bool Equals(PlatformUserID other) => (m_id ?? "") == (other.m_id ?? "");

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => (m_id ?? "").GetHashCode();

        public override string ToString() => m_id ?? "";
    }
}
