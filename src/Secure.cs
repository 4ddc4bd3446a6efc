using System;
using ProcessThreads;

namespace DellSecurityManager
{
    public class Secure
    {
        /// <summary>
        /// True only when osslsigncode accepts the file's signature. Trust comes from the CA file
        /// named by SECURE_CAFILE, else from the system's CA bundle.
        /// </summary>
        public bool Verify(string strPath)
        {
            string strCaFile = Environment.GetEnvironmentVariable("SECURE_CAFILE");
            if (string.IsNullOrEmpty(strCaFile))
                strCaFile = "/etc/ssl/certs/ca-certificates.crt";
            string strArgs = "verify -CAfile \"" + strCaFile + "\" -in \"" + strPath + "\"";
            return new ProcessRunner().RunProcess(
                "osslsigncode", strArgs, 0, out _, out _, out _);
        }
    }
}
