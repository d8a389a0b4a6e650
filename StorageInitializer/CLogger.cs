/*
 * Wraps a .NET Remoting proxy to a logger served over TCP by the given host and port. If the proxy
 * cannot be created, an error box is shown and the proxy is left null. After that, every log
 * method does nothing. Each log call also swallows remote exceptions, so logging never interrupts
 * or fails the caller.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
    public class CLogger
    {
        public CLogger(string priFsmName, int storageMgrPortNum)
        {
            this.m_priFsmName = priFsmName;
            this.m_storageMgrPortNum = storageMgrPortNum;

            try
            {
                m_logger = (ILogger)Activator.GetObject(typeof(ILogger), "tcp://" + m_priFsmName + ":" + m_storageMgrPortNum + "/Logger");                
                m_logger.SetSource("StorageInitializer");
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to create the remote logger. " + e.Message, "IxmeZo Storage Initializer", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                m_logger = null;
            }
        }
        public void LogInfoMsg(string msg)
        {
            if (m_logger != null)
            {
                try { m_logger.LogInfo(msg); }
                catch (Exception) { }
            }
        }
        public void LogErrorMsg(string msg)
        {
            if (m_logger != null)
            {
                // Only the error level passes a numeric id; the unchecked cast turns it into an
                // int without an overflow exception.
                try { m_logger.LogError(unchecked((int)Credentials.Client.InternalComponentId), msg); }
                catch (Exception) { }
            }
        }

        public void LogWarningMsg(string msg)
        {
            if (m_logger != null)
            {
                try { m_logger.LogWarning(msg); }
                catch (Exception) { }
            }
        }

        public void LogDebugMsg(string msg)
        {
            if (m_logger != null)
            {
                try { m_logger.LogDebug(msg); }
                catch (Exception) { }
            }
        }
        private string m_priFsmName;
        private int m_storageMgrPortNum;
        private ILogger m_logger;
    }
}
