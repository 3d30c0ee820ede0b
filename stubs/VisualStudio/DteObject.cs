// A stand-in for Visual Studio's automation objects: one proxy answers any EnvDTE interface from a table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VisualStudio
{
  public class DteObject : DispatchProxy
  {
    public Dictionary<string, object> Members = new Dictionary<string, object>();
    public IList Items = new ArrayList();
    private Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    /// <summary>Makes an object of type T whose getters answer from the given name, value pairs.</summary>
    public static T Create<T>(params object[] members)
    {
      T proxy = Create<T, DteObject>();
      DteObject table = (DteObject)(object)proxy;
      for (int i = 0; i < members.Length; i += 2) table.Members[(string)members[i]] = members[i + 1];
      return proxy;
    }

    public void Raise(string eventName, params object[] args)
    {
      m_handlers.GetValueOrDefault(eventName)?.DynamicInvoke(args);
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
      string name = method.Name;
      if (name == "GetEnumerator") return Items.GetEnumerator();
      if (name == "get_Count") return Items.Count;
      // Collections are indexed from 1; a name indexes the table.
      if (name == "Item") return args[0] is int index ? Items[index - 1] : Members[(string)args[0]];
      if (name.StartsWith("add_")) m_handlers[name.Substring(4)] = Delegate.Combine(m_handlers.GetValueOrDefault(name.Substring(4)), (Delegate)args[0]);
      else if (name.StartsWith("remove_")) m_handlers[name.Substring(7)] = Delegate.Remove(m_handlers.GetValueOrDefault(name.Substring(7)), (Delegate)args[0]);
      else return Members[name.Substring(4)];
      return null;
    }
  }
}
