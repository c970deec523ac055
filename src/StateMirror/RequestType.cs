namespace StateMirror
{
    /// <summary>
    /// Every member has an explicit number. Client requests use 0 to 13, control messages use
    /// 101 to 108 and replies 200 and up, so new members must not reuse these ranges.
    /// </summary>
    public enum RequestType {
        // client -> server
        UpdateServers   = 0,
        IsHave          = 1,
        UndoLock        = 2,
        Lock            = 3,
        Get             = 4,
        Set             = 5,
        Remove          = 6,
        ResetTimeout    = 7,
        Release         = 8,
        SyncLock        = 9,
        Unlock          = 10,
        GetIds          = 11,
        GetMultiple     = 12,
        RemoveAll       = 13,        
        #region server <-> server
        // server -> server
        ServerHeartBeat = 101,
        // logger -> server
        ClientTrace     = 102,
        ServerTrace     = 103,
        // server -> client
        AcceptItems     = 104,
        RejectItems     = 105,        
        // client -> server
        ClientHeartBeat = 106,
        // server -> client (udp only)
        ChunkAck        = 107,
        // explorer -> server: unlike RejectItems, makes the server reject new items
        RejectNewItems  = 108,
        #endregion
        // server -> client replies: 200 + request
        UpdateReply      = 200,
        IsHaveReply      = 201,
        GetReply         = 204,
        GetIdsReply      = 211,
        GetMultipleReply = 212
    };
}
