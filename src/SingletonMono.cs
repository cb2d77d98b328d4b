/*
 * Provides lazily created singletons: Singleton builds a plain object with new T(), while
 * SingletonMono first looks for a scene component of type T and otherwise creates a GameObject
 * holding one. Both create under a lock and then call the instance's public OnSingletonInit
 * through reflection, once per creation.
 */
using System;
using System.Reflection;
using UnityEngine;

public class Singleton<T> where T : new() {

    public virtual void OnSingletonInit() {

    }

    public virtual void OnStart() {

    }

    private static object _lock = new object();
    private static T _instance = default(T);
    public static T Instance {
        get {
            lock (_lock) {
                // T need not derive from Singleton; any public OnSingletonInit on it is called.
                if (_instance == null) {
                    _instance = new T();

                    //通过反射调用一次OnSingletonInit
                    Type type = _instance.GetType();
                    MethodInfo method = type.GetMethod("OnSingletonInit");
                    if (method != null) {
                        method.Invoke(_instance, null);
                    }
                }
                return _instance;
            }
        }
    }
}

public class SingletonMono<T> : MonoBehaviour where T : MonoBehaviour {

    public virtual void OnSingletonInit() {

    }

    private static T _instance = null;
    private static object _lock = new object();
    public static T Instance {
        get {
            lock (_lock) {
                // For a Unity object this test is also true once the instance is destroyed, so the
                // next access finds or builds a new one and initialises it again.
                if (_instance == null) {
                    Type type = typeof(T);

                    //尝试去找一下有没有实例
                    _instance = (T)FindObjectOfType(type);

                    //如果上面没找到，说明客户端之前没有制作该实例
                    // 然后给该实例创造一份
                    if (_instance == null) {
                        // Only a component created here is marked DontDestroyOnLoad; one found in
                        // the scene keeps its normal lifetime.
                        GameObject obj = new GameObject("(singleton) " + type.ToString());
                        _instance = obj.AddComponent<T>();

                        //设置一下该脚本跨域加载
                        DontDestroyOnLoad(obj);
                    }

                    // 做一些初始化的工作
                    if (_instance != null) {
                        // 更换调用上层OnSingletonInit方法
                        Type instanceType = _instance.GetType();
                        MethodInfo method = instanceType.GetMethod("OnSingletonInit");
                        if (method != null) {
                            method.Invoke(_instance, null);
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
