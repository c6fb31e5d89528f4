/*
 * Declares the enums, delegates and reader state used to work with a native Lua state through an
 * IntPtr handle. LuaTypes, LuaThreadStatus and LuaGCOptions follow the numbering of the Lua C API
 * constants they are named after, so their values can be compared with or passed to native code as
 * they are.
 */
using System;
using System.Runtime.InteropServices;

namespace SLua
{
    public enum EOL
    {
        Native = 0,
        CRLF = 1,
        CR = 2,
        LF = 3
    }

    public enum JITBUILDTYPE
    {
        none = 0,
        X86 = 1,
        X64 = 2,
        GC64 = 3
    }

    /// <summary>
    /// Cdecl marshalling lets native Lua call a delegate of this type as a C function. The delegate
    /// must stay referenced while native code holds its pointer, or the garbage collector can
    /// reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int LuaCSFunction(IntPtr luaState);

    public delegate string LuaChunkReader(IntPtr luaState, ref ReaderInfo data, ref uint size);

    public delegate int LuaFunctionCallback(IntPtr luaState);

    public enum LuaGCOptions
    {
        LUA_GCSTOP = 0,
        LUA_GCRESTART = 1,
        LUA_GCCOLLECT = 2,
        LUA_GCCOUNT = 3,
        LUA_GCCOUNTB = 4,
        LUA_GCSTEP = 5,
        LUA_GCSETPAUSE = 6,
        LUA_GCSETSTEPMUL = 7
    }

    public enum LuaSvrFlag
    {
        LSF_BASIC = 0,
        LSF_EXTLIB = 1,
        LSF_3RDDLL = 2
    }

    public enum LuaThreadStatus
    {
        LUA_YIELD = 1,
        LUA_ERRRUN = 2,
        LUA_ERRSYNTAX = 3,
        LUA_ERRMEM = 4,
        LUA_ERRERR = 5
    }

    public enum LuaTypes
    {
        LUA_TNONE = -1,
        LUA_TNIL = 0,
        LUA_TBOOLEAN = 1,
        LUA_TLIGHTUSERDATA = 2,
        LUA_TNUMBER = 3,
        LUA_TSTRING = 4,
        LUA_TTABLE = 5,
        LUA_TFUNCTION = 6,
        LUA_TUSERDATA = 7,
        LUA_TTHREAD = 8
    }

    public struct ReaderInfo
    {
        public string chunkData;
        public bool finished;
    }
}
