/*
 * Holds one JSON state string for the whole process through a single instance made on first access
 * to Shared.
 */
using System.Text.Json;

namespace pvkioskcore
{
    class WebClientStateSingleton
    {
        //singleton
        private static WebClientStateSingleton m_shared = null;
        private string m_stateJsonString;

        private WebClientStateSingleton()
        {
            //do nothing
        }


        public static WebClientStateSingleton Shared
        {
            get
            {
                if (m_shared == null)
                {
                    m_shared = new WebClientStateSingleton();
                }
                return m_shared;
            }
        }

        public string GetState()
        {
            return m_stateJsonString;
        }

        public void SetState(string jsonString)
        {
            m_stateJsonString = jsonString;
        }

        public void ClearState()
        {
            // After clearing, GetState returns null, as it does before any SetState.
            m_stateJsonString = null;
        }
    }
}
