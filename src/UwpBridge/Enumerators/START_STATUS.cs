namespace JALREREN.Electron.Wrapper.UwpBridge.Enumerators
{
    /// <summary>
    /// Numbering starts at 1 and differs from STOP_STATUS and PING_STATUS from 4 on, so codes must
    /// be read with the enum for their own reply.
    /// </summary>
    public enum START_STATUS
    {
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'START_STATUS.ERR_SSH_PORT'
        OK=1,
        ERR_BAD_REQ=2,
        ERR_INVALID_PWD=3,
        ERR_INVALID_KEY=4,
        ERR_BRIDGE_UNAVAILABLE=5,
        ERR_SSH_PORT=6
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'START_STATUS.ERR_SSH_PORT'
        ,
        /// <summary>
        /// ERR_BRIDGE_BUSY is the start reply that CreateConnectionState.BridgeBusy and
        /// ModbusConnectStatusEnum.BridgeBusy also name.
        /// </summary>
        ERR_BRIDGE_BUSY=7,
        ERR_UNKNOWN=8
    }
}
