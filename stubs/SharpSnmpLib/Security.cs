// Stand-in for Lextm.SharpSnmpLib.Security, which no registry here serves. These SNMPv3 types are
// on no path that 001_SNMPAgent reaches (its V3 user is always empty); they exist so that its code
// compiles and carry no cryptography.
namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider { }

    public interface IPrivacyProvider { }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static DefaultAuthenticationProvider Instance { get; } = new DefaultAuthenticationProvider();
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) { }
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) { }
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider authentication) { }
    }
}
