// Replacement for the LuaInterface library: hands on to NLua (NuGet 1.7.9).
namespace LuaInterface
{
    /// <summary>
    /// A Lua function that .NET code can call.
    /// </summary>
    public class LuaFunction
    {
        NLua.LuaFunction function;

        public LuaFunction(NLua.LuaFunction function)
        {
            this.function = function;
        }

        /// <summary>
        /// Calls the function and returns its results; a Lua error comes out as an exception.
        /// </summary>
        public object[] Call(params object[] args)
        {
            return function.Call(args);
        }
    }
}
