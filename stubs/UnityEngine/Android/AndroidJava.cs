// Stand-in for the Unity engine (UnityEngine.AndroidJavaObject, AndroidJavaClass, AndroidJavaException): calls go by Java class name to the C# stand-ins in Android/Java.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject : IDisposable
    {
        readonly string m_ClassName;
        readonly Type m_Type;
        readonly object m_Instance;   // the stand-in object; null for a class

        // A new instance of the Java class, built by the stand-in's constructor taking these arguments.
        public AndroidJavaObject(string className, params object[] args) : this(className, true)
        {
            ConstructorInfo ctor = m_Type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(c => Fits(c.GetParameters(), args));
            if (ctor == null) throw new AndroidJavaException("java.lang.NoSuchMethodError: no constructor with " + args.Length + " arguments in class " + className);
            m_Instance = ctor.Invoke(args);
        }

        internal AndroidJavaObject(string className, bool isClass)
        {
            m_ClassName = className;
            // Only names registered in JavaStandIns.Classes are found, whereas Unity resolves any
            // class the app's Java code provides.
            if (!JavaStandIns.Classes.TryGetValue(className, out m_Type))
                throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
        }

        public void CallStatic(string methodName, params object[] args) { InvokeStatic(methodName, args); }
        public T CallStatic<T>(string methodName, params object[] args) { return To<T>(InvokeStatic(methodName, args)); }

        public T GetStatic<T>(string fieldName)
        {
            FieldInfo f = m_Type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: no static field \"" + fieldName + "\" in class " + m_ClassName);
            return To<T>(f.GetValue(null));
        }

        // Nothing native to free.
        public void Dispose() { }

        object InvokeStatic(string methodName, object[] args)
        {
            args = args ?? new object[0];
            MethodInfo m = m_Type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == methodName && Fits(x.GetParameters(), args));
            if (m == null)
                throw new AndroidJavaException("java.lang.NoSuchMethodError: no static method \"" + methodName + "\" with " + args.Length + " arguments in class " + m_ClassName);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw new AndroidJavaException(e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
        }

        static bool Fits(ParameterInfo[] ps, object[] args)
        {
            // The first constructor or method whose parameter count and types fit is chosen, and a
            // null fits any reference-type parameter; no JNI signature is built from the arguments
            // as in Unity.
            return ps.Length == args.Length && ps.Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok);
        }

        static T To<T>(object value)
        {
            if (value == null || value is T) return (T)value;
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className, true) { }
    }
}
