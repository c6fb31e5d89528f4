/*
 * Groups integer constants in three memberless structs that act only as name scopes. Values repeat
 * across groups; for example, CON_SUCC and LOSE_EXC are both 0.
 */
namespace CNet
{
    public struct CONNECT_STATE
    {
        public const int CON_SUCC = 0;
        public const int CON_FAIL = 1;
        public const int CON_TIMEOUT = 2;
        public const int LOSE_EXC = 0;
        public const int LOSE_DIS = 1;
    }

    public struct CONNECT_TYPE
    {
        public const int ING = 100;
        public const int MSG = 101;
        public const int LOSE = 102;
    }

    public struct SOCKET_STATE
    {
        public const int INVALID = 0;
        public const int WAITING = 1;
        public const int OPENED = 2;
        public const int CLOSED = -1;
    }
}
