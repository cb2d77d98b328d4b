/*
 * A singleton that, on init, asks an Android Java helper class for the device's total memory and
 * stores it scaled down; IsLowDevice reports a scaled value above 0 and at most 1.
 */
using UnityEngine;
using System;
using SimpleJson;

public class NativeHelper : Singleton<NativeHelper>
{
    private AndroidJavaClass UtilsHelper;
    private float totalMemory;

    public NativeHelper()
    {
    }

    public override void OnSingletonInit()
    {
        UtilsHelper = new AndroidJavaClass("com.dradatia.cloudconfig.util.UtilsHelper");
        Init();
    }

    private void Init()
    {
        try
        {
            // Divides by 1024 three times, so 1073741824 gives 1.
            totalMemory = UtilsHelper.CallStatic<long>("getTotalMemory") * 1f / 1024 / 1024 / 1024;
        }
        catch (Exception e)
        {
            // The fallback of 2 keeps IsLowDevice false when the call fails.
            totalMemory = 2;
            Debug.LogError(e.Message);
        }

        ALRALOR.Debugger.LogFormatColor("red", "-----------------NativeHelper-------totalMemory = {0}", totalMemory);
    }

    public bool IsLowDevice
    {
        get
        {
            return totalMemory > 0 && totalMemory <= 1;
        }
    }
}
