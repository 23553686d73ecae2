/*
 * Defines what the protocol's actions are and how they are reported. ActionType names the
 * operations an action can perform and ActionState tracks its progress. The delegates let callers
 * follow an action's progress, its data, its completion on a connection, and file-transfer size.
 */
using System;

namespace Evrivik.Protocols {
    #region Delegates
    public delegate void ActionEventHandler(Action action);
    public delegate void ActionDataReceivedEventHandler(Action action, PacketL7 Packet);
    public delegate void ActionCompletedEventHandler(Connection connection, Action action);
    public delegate void ActionFileTransferEventHandler(Action action, long size);
    #endregion

    #region Enums
    /// <summary>
    /// Waiting and Processing come before three Completed values, which split completion into OK,
    /// waiting for an acknowledgement, and error.
    /// </summary>
    public enum ActionState {
        Waiting,
        Processing,

        CompletedOK,
        CompletedAckWait,
        CompletedError,
    }

    public enum ActionType {
        None,
        ReadSoftware,
        WriteSoftware,
        ReadConfiguration,
        WriteConfiguration,
        Restart,
        SetDateTime,
        SetData,
        GetData,
        GetActualData,
        GetArchiveData,
        ReadFile,
        WriteFile,
        ReadUsers,
        WriteUsers,
        ReadCalibration,
        WriteCalibration,
        SetModemState,
        CloseConnection,
    }
    #endregion

}
