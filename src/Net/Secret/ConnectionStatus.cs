/*
 * Bit flags for connection state: each member owns one bit, so several combine, and None is zero.
 */
using System;

namespace Selbevio.Net.Secret
{
    [Flags]
    public enum ConnectionStatus
    {
        None = 0,
        NetworkConnectionAvailable = 1 << 0,
        WifiConnectionAvailable = 1 << 1,
        SelbevioServiceMaintenanceMode = 1 << 2,
        ManuallyOffline = 1 << 3,
        SelbevioServiceAccessible = 1 << 4
    }
}
