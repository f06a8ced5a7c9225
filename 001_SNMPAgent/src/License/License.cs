using System;
using System.Security.Cryptography;

namespace SNMPAgent.License
{
    public static class License
    {
        /// <summary>
        /// A fresh random key for each upload body; the body is signed with it.
        /// </summary>
        public static string GetTempKey()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
    }
}
