/*
 * Holds the auto-load settings for the whole process in static fields: an on/off flag, a file
 * path, and a pass code with its type. The class cannot be instantiated, so it is used only
 * through these static getters and setters. The flag is tri-state: it is null until
 * SetAutoLoadIsOn is first called. The three parameters are set and cleared as a group,
 * independently of the flag.
 */
using static pvkioskcore.PVCommunicationLayer;

namespace pvkioskcore
{
    internal class AutoLoadPropertyManager
    {
        //*********************************************************************
        private AutoLoadPropertyManager()
        {
        }

        //*********************************************************************
        public static bool? AutoLoadIsOn()
        {
            // Null means the flag has never been set, which is distinct from false.
            return m_isOn;
        }

        //*********************************************************************
        public static string AutoLoadFilePath()
        {
            return m_filePath;
        }

        //*********************************************************************
        public static PassCodeType? AutoLoadCodeType()
        {
            // Null before any SetAutoLoadParameter call and after RemoveAutoLoadParameter.
            return m_passCodeType;
        }

        //*********************************************************************
        public static string AutoLoadCode()
        {
            return m_passCode;
        }

        //*********************************************************************
        public static void SetAutoLoadIsOn(bool isOn)
        {
            m_isOn = isOn;
        }

        //*********************************************************************
        public static void SetAutoLoadParameter(string filePath, PassCodeType passCodeType, string passCode)
        {
            // All three values are replaced in one call, so the getters reflect a single
            // consistent set.
            m_filePath = filePath;
            m_passCode = passCode;
            m_passCodeType = passCodeType;
        }

        //*********************************************************************
        public static void RemoveAutoLoadParameter()
        {
            // The on/off flag is left untouched, so AutoLoadIsOn can still return true while these
            // values are null.
            m_filePath = null;
            m_passCodeType = null;
            m_passCode = null;
        }

        //*********************************************************************
        static bool? m_isOn = null;

        //*********************************************************************
        static string m_filePath;

        //*********************************************************************
        static PassCodeType? m_passCodeType;

        //*********************************************************************
        static string m_passCode;
    }
}
