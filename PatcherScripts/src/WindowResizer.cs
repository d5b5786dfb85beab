using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps a single instance alive across scenes and scales the UI panel to the monitor's scale
/// factor.
/// </summary>
public class WindowResizer : MonoBehaviour
{
    // Singleton design pattern
    public static WindowResizer Instance;

    [SerializeField] Vector2 defaultWindowSize;
    [SerializeField] PanelSettings m_PanelSettings;

    private float m_LastScaleFactor;

    void Awake()
    {
        // Limits how many frames may be queued ahead of the one being shown.
        QualitySettings.maxQueuedFrames = 1;

        // For Mac and Windows standalone, Single Window Mode is enabled
        // so only one window would be able to be opened. We need to consider
        // the case when the window has not been created, and it's possible this script
        // gets executed more than once, so Instance gets destroyed properly.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (Instance != null && Instance != this))
        {
            Destroy(this);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        float monitorScaleFactor = GetScaleFactor();
        // The stored default of 1 means a first run on a monitor with a scale factor of 1 does not
        // count as a change.
        bool lastScaleFactorChanged = PlayerPrefs.GetFloat("LastScaleFactor", 1) != monitorScaleFactor;

        // Check if it is the first time user opens the app or they moved to a different monitor
        // and let Windows adapt the size so app looks correct.
        if (PlayerPrefs.GetInt("FirstOpen", 1) == 1 | lastScaleFactorChanged)
        {
            PlayerPrefs.SetInt("FirstOpen", 0);
            PlayerPrefs.SetFloat("LastScaleFactor", monitorScaleFactor);
            ResizeWindow(monitorScaleFactor);
        }
        m_PanelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
        // update the panel scale with the window monitor scale factor
        m_PanelSettings.scale = m_LastScaleFactor = monitorScaleFactor;
    }

    void Update()
    {
        float currentScaleFactor = GetScaleFactor();
        // Follows a move to a monitor with a different scale factor without resizing the window
        // itself.
        if (currentScaleFactor != m_LastScaleFactor)
        {
            m_PanelSettings.scale = m_LastScaleFactor = currentScaleFactor;
        }
    }

    void ResizeWindow(float ratio)
    {
        // E.g. a default size of 800x600 at a factor of 1.5 gives 1200x900, truncated to whole
        // pixels.
        int windowWidth = (int)(ratio * defaultWindowSize.x);
        int windowHeight = (int)(ratio * defaultWindowSize.y);
        Screen.SetResolution(windowWidth, windowHeight, false);
    }

    [DllImport("DPIPlugin.dylib", EntryPoint = "GetMainWindowScaleFactor")]
    private static extern float GetMainWindowScaleFactor();

    static float GetScaleFactor()
    {
        return GetMainWindowScaleFactor();
    }
}
