/*
 * When the application quits, empties each of the three serialized data sources by calling
 * ClearAllData on it in turn.
 */
using UnityEngine;

public class ClearDataOnQuit : MonoBehaviour
{
    [SerializeField]
    APTDataSource m_APTDataSource;
    [SerializeField]
    WPDataSource m_WPDataSource;
    [SerializeField]
    MPDataSource m_MPDataSource;

    void OnApplicationQuit()
    {
        m_APTDataSource.ClearAllData();
        m_WPDataSource.ClearAllData();
        m_MPDataSource.ClearAllData();
    }
}
