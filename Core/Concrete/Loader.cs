using System;
using System.Reflection;

namespace Core.Concrete
{
    /// <summary>
    /// Lives inside a module's AppDomain: it loads the module and calls into it there.
    /// </summary>
    public class Loader : MarshalByRefObject
    {
        public object CreateInstance(string assemblypath, string typename)
        {
            return Assembly.LoadFrom(assemblypath).CreateInstance(typename);
        }

        /// <summary>
        /// Calls the target's instance method of that name, public or not, passing data when the
        /// method takes one parameter; returns its result as a string, null for void.
        /// </summary>
        public string CallInternalOnObject(string methodname, string data, object target)
        {
            MethodInfo method = FindMethod(methodname, target);
            object result = method.Invoke(target, method.GetParameters().Length == 1 ? new object[] { data } : null);
            return result == null ? null : result.ToString();
        }

        public T GetData<T>(string methodname, object target, object[] args)
        {
            return (T)FindMethod(methodname, target).Invoke(target, args);
        }

        /// <summary>
        /// The loader lives as long as its domain, not only as long as a remoting lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private static MethodInfo FindMethod(string methodname, object target)
        {
            MethodInfo method = target.GetType().GetMethod(methodname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().FullName, methodname);
            }

            return method;
        }
    }
}
