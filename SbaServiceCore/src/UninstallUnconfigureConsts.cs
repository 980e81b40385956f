/*
 * Returns the shared named-pipe binding from WcfConsts for UninstallUnconfigure.
 */
using System.ServiceModel;
using SbaCommon;

namespace SbaServiceCore
{
    public static class UninstallUnconfigureConsts
    {
        public static NetNamedPipeBinding GetBinding()
        {
            return WcfConsts.GetNamedPipeBinding();
        }
    }
}
