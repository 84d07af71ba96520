// Replacement for the LuaInterface library: hands on to NLua (NuGet 1.7.9).
using System;
using System.Collections;
using System.Reflection;

namespace LuaInterface
{
    /// <summary>
    /// One Lua state, the part of LuaInterface's Lua class that the engine calls.
    /// </summary>
    public class Lua
    {
        NLua.Lua lua;

        public Lua()
        {
            lua = new NLua.Lua();
            NumbersAsDouble();
        }

        public void RegisterFunction(string path, object target, MethodBase method)
        {
            lua.RegisterFunction(path, target, method);
        }

        public void NewTable(string path)
        {
            lua.NewTable(path);
        }

        public void DoFile(string file)
        {
            lua.DoFile(file);
        }

        public void Close()
        {
            lua.Close();
        }

        /// <summary>
        /// The function at that path, or null when the value there is not a Lua function.
        /// </summary>
        public LuaFunction GetFunction(string path)
        {
            // One table at a time, so that a missing table also gives null (NLua's own path
            // lookup would index nil, which Lua raises outside any protected call).
            string[] names = path.Split('.');
            object value = lua[names[0]];
            for (int i = 1; i < names.Length && value != null; ++i)
            {
                var table = value as NLua.LuaTable;
                value = table == null ? null : table[names[i]];
            }
            var function = value as NLua.LuaFunction;
            return function == null ? null : new LuaFunction(function);
        }

        // The old LuaInterface (Lua 5.1) handed every Lua number to an object parameter as a
        // double; NLua (Lua 5.4) hands integers over as long. NLua picks the reader for an object
        // parameter from its type checker's table, so that entry is wrapped: numbers are read as
        // double, everything else as before. Parameters of other types keep their own readers.
        void NumbersAsDouble()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            object translator = typeof(NLua.Lua).GetField("_translator", flags).GetValue(lua);
            object checker = translator.GetType().GetField("typeChecker", flags).GetValue(translator);
            var readers = (IDictionary)checker.GetType().GetField("_extractValues", flags).GetValue(checker);
            var reader = new ObjectReader { original = (Delegate)readers[typeof(object)] };
            readers[typeof(object)] = Delegate.CreateDelegate(reader.original.GetType(), reader, "Read");
        }

        class ObjectReader
        {
            public Delegate original;

            public object Read(KeraLua.Lua state, int index)
            {
                if (state.Type(index) == KeraLua.LuaType.Number)
                    return state.ToNumber(index);
                return original.DynamicInvoke(state, index);
            }
        }
    }
}
