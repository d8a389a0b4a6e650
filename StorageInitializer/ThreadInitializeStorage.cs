/*
 * Re-initializes the media storage of the server named by m_priFsmName and reports every step as a
 * row in a CProgressBox. InitializeStorageProc drives the sequence: load the storage description
 * XML into m_doc, ask before wiping existing LUNs, stop remote services and the file system, clear
 * the controller, bind disks in pairs, make and mount the file system, create the proxy volume and
 * SMB shares, and start services. Most steps run through PerformStep, which sets currentItem, the
 * row that nested progress updates write to, and either ends the run or records a pending reboot.
 * Remote services, registry values and shares are handled over WMI with the stored credentials.
 * Storage calls go through m_su, and file system calls go through a remoting proxy. The run ends
 * by raising one of the error, reboot or complete events.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Management; 
using System.Windows.Forms;
using System.Security.Principal;
using System.Net;

using Microsoft.Win32;

using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
    /// <summary>
    /// Performs system initialization.  It puts up the progress bar.
    /// 
    /// One data member to highlight is m_su.  This is the storage object.  It defines the memory image of the storage system.
    /// </summary>
    public class ThreadInitializeStorage
    {
        /// <summary>
        /// Signatures of the three public events; the sender is this instance, and the args carry
        /// either the failure message or the step that needs a reboot.
        /// </summary>
        public delegate void InitStorageErrorHandler(object makeFsThread, MsgEventArgs args);
        public delegate void InitStorageRebootHandler(object makeFsThread, MsgEventArgs args);
        public delegate void InitStorageCompleteHandler(object makeFsThread, EventArgs args);
        /// <summary>
        /// A parameterless step body that PerformStep runs between its progress updates; private
        /// methods such as RefreshStorageDescription, UnBindLuns and MakeFS are passed to it as
        /// method groups.
        /// </summary>
        public delegate void Step();

        #region storage manager description
        // Global IStorageMgr for discovery, grouping, and drelocking.
        private IStorageMgr2 m_su = null;		// IStorageMgr object for this discovery.

        /// <summary>
        /// Every progress call in this class addresses a row by the same string it passed to
        /// AddItem, usually through currentItem, so row names must stay in step between AddItem and
        /// the later updates.
        /// </summary>
        private CProgressBox m_progForm;        // <- CProgressBox object for message update.

        /// <summary>
        /// Raw XML from the last PopulateStorageTree call; RefreshStorageDescription rejects an
        /// empty string before parsing it into m_doc.
        /// </summary>
        private string m_strXml = null;         // <- Output from PopulateStorageTree() method for IStorageMgr.  
        private int      m_storageMgrPortNum;	// <= storage manager port number.

        /// <summary>
        /// Rebuilt on every refresh and used by every XPath query in this class to resolve the ns
        /// prefix, so no query can run before the first RefreshStorageDescription has filled it.
        /// </summary>
        XmlNamespaceManager m_manager;          // <- used to store XML name space.
        /// <summary>
        /// Reused across refreshes: RemoveAll clears it before LoadXml, so AreLunsBound, GetVendor,
        /// GetController and GetUnboundDisks always read only the most recently loaded description.
        /// </summary>
        private XmlDocument m_doc;              // <- storage description document.
        private string      m_priFsmName = "";  // <= hostname of fsm server
        /// <summary>
        /// Read only in CreateManagementScopeWithCredentials, and only when the target host is not
        /// this machine; an empty Domain yields a bare user name.
        /// </summary>
        private NetworkCredential m_userCredentials;
        /// <summary>
        /// Set by PromptUser once the user agrees to wipe existing LUNs; it then forces a reboot
        /// report with an empty step name and makes InitializeStorageProc skip mounting the media
        /// volume.
        /// </summary>
        private bool forceReboot = false;
        #endregion storage manager description 

        #region properties
        public ThreadInitializeStorage(IStorageMgr2 su,
                                       string   priFsmName,
                                       int      storageMgrPortNum,
                                       CProgressBox mainProgForm,
                                       NetworkCredential userCredentials)
        {
            m_su = su;							// <- must remove dependency.
            m_progForm = mainProgForm;
            m_priFsmName = priFsmName;			// <- must remove dependency.
            m_storageMgrPortNum = storageMgrPortNum;	// <- must remove dependency.
            m_userCredentials = userCredentials;
        }

        /// <summary>
        /// Raised once at the end of InitializeStorageProc; exceptions thrown by a handler are
        /// caught and discarded, and an event with no handler attached is simply not raised.
        /// </summary>
        public event InitStorageErrorHandler onInitStorageError;
        public event InitStorageRebootHandler onInitStorageReboot;
        public event InitStorageCompleteHandler onInitStorageComplete;

        /// <summary>
        /// Cleared at the start of each run. It is set by a soft-failed step, by forceReboot, or by
        /// a failure to start services, and at the end it chooses the reboot event over the
        /// complete event.
        /// </summary>
        private bool needsReboot = false;

        /// <summary>
        /// Name of the progress row that nested methods update; PerformStep and the inline blocks
        /// set it before the work starts, so a method such as CreateShare writes its comments into
        /// whichever row is current.
        /// </summary>
        private string currentItem = "";
        /// <summary>
        /// Passed as the reboot event's message: the name of the step that caused the pending
        /// reboot, or empty when the reboot comes from the user's confirmation.
        /// </summary>
        private string rebootStep = "";
        #endregion properties

        #region utilities
        /// <summary>
        /// Long time pattern with the invariant culture, so a row shows a time such as 14:05:09
        /// whatever the machine's locale.
        /// </summary>
        private string TimeNow()
        {
            return DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo);
        }

        private void FailReport()
        {
        }
        #endregion utilities


        #region public method

        //MainLoop
        public void PerformStep(string stepName, Step function, string errorMessage="", bool softFail = false)
        {
            // Adds a row at 0%, runs the step, then marks the row Done at 100%. With softFail, a
            // failure is recorded as a pending reboot under stepName, the row shows errorMessage
            // plus the cause with a blank percentage, and the caller carries on. Otherwise the row
            // is marked as failed and the exception is rethrown, prefixed with errorMessage when
            // one is given. Example: a soft-failed offline step leaves needsReboot true and
            // rebootStep naming that step.
            try
            {
                try
                {
                    // Set before AddItem so that any progress text the step writes through
                    // currentItem lands in this new row.
                    currentItem = stepName;
                    m_progForm.AddItem(stepName, "", TimeNow(), "0%");
                    function();
                    m_progForm.UpdateComment(currentItem, "Done");
                    m_progForm.UpdatePercentage(currentItem, "100%");
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    // Reflection-based invocation wraps the real error; rethrowing the inner
                    // exception lets the outer handler report the step's own message instead of
                    // the wrapper's.
                    throw e.InnerException;
                }
            }
            catch (Exception e)
            {
                if (softFail)
                {
                    needsReboot = true;
                    rebootStep = stepName;
                    m_progForm.UpdateComment(currentItem, errorMessage + " " + e.Message);
                    m_progForm.UpdatePercentage(currentItem, "");
                }
                else
                {
                    // Without an errorMessage the original exception is rethrown as is;
                    // InitializeStorageProc relies on this to see the exact text Canceled by user
                    // coming from PromptUser.
                    m_progForm.ErrorInStep(currentItem, e.Message);
                    if (string.IsNullOrEmpty(errorMessage))
                        throw e;
                    else
                        throw new Exception(errorMessage + " " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs the whole initialization on the calling thread and never throws to its caller:
        /// every hard failure ends in the error event. The loop runs once, and runs again while the
        /// progress form reports run-continuously mode, pausing 5 seconds between runs. Steps that
        /// must succeed throw out of the loop, while soft failures only set needsReboot. After the
        /// loop, needsReboot selects the reboot event; otherwise the complete event is raised.
        /// </summary>
        public void InitializeStorageProc()
        {
            try
            {
                int attemptNumber = 0;
                // The post-increment runs on every check. The first check sees 0 and always
                // enters. Later checks see 1, 2 and so on, and enter only if RunContinuously()
                // returns true. Inside the body attemptNumber is therefore 1 on the first run, 2
                // on the second, and so on.
                while ((attemptNumber++ == 0) || m_progForm.RunContinuously())
                {
                    bool run_continuously = false;
                    if (m_progForm.RunContinuously())
                    {
                        run_continuously = true;

                        // The 5 second pause applies only from the second run on, so the first run
                        // starts at once.
                        if (attemptNumber > 1)
                            Thread.Sleep(5000);
                    }

                    string time_now = TimeNow();
                    // Each run starts with an empty progress list and a cleared reboot flag, so
                    // the reboot decision at the end reflects only the last run.
                    m_progForm.Clear();

                    needsReboot = false;

                    string stepName = "Acquiring storage description";
                    if (run_continuously)
                    {
                        // In repeated mode the first row is labelled with the run number and the
                        // currentItem left by the previous run, e.g. Run 2 Sharing media file
                        // system.
                        stepName = "Run " + attemptNumber.ToString() + " " + currentItem;
                    }
                    // Must come first: every later XML query reads m_doc and m_manager, which this
                    // step fills.
                    PerformStep(stepName, RefreshStorageDescription, "Failed to populate the storage description.");
            
                    #region Unbinding and Binding the LUN's
                    try
                    {
                        time_now = TimeNow();

                        // Confirmation is asked for only when the controller already has bound
                        // LUNs; a refusal in PromptUser throws Canceled by user, and the catch
                        // below passes that exception on unchanged.
                        if (AreLunsBound())
                        {
                            PerformStep("Confirm media storage re-initialization", PromptUser);
                        }

                        // TakeSystemOffline stops the services and then the file system; because
                        // this step is soft, a failure here only marks a pending reboot under this
                        // step's name.
                        PerformStep("Taking " + m_priFsmName + " offline", TakeSystemOffline, "Failed to stop system."
                                        , true //indicate that we can continue to next step if we fail to stop the system offline.  We will discover when trying to down the disks
                                        );

                        // After a confirmed wipe the reboot is mandatory. rebootStep is emptied so
                        // the reboot event carries no step name, and this also replaces any name
                        // that the soft offline step just stored.
                        if (forceReboot)
                        {
                            needsReboot = true;
                            rebootStep = string.Empty;
                        }

                        PerformStep("Clearing RAID controller configuration", UnBindLuns, "Failed to clear the RAID configuration.");

                        // m_doc still describes the bound state, so the description is reloaded
                        // before checking that the clear took effect; without the reload,
                        // AreLunsBound would read the old XML. This call runs outside PerformStep,
                        // so its errors reach the catch below.
                        RefreshStorageDescription();

                        //verify that the storage was un-bound.
                        if (AreLunsBound())
                        {
                            throw new Exception(string.Format("After un-binding drives on {0}, the storage system description failed to update in a timely manner.\r\nPlease re-run {1}", m_priFsmName, "IxmeZo Storage Initializer"));
                        }

                        // currentItem still names the clearing row set by PerformStep, so that row
                        // is marked Done again, this time after the unbind has been verified.
                        m_progForm.UpdateComment(currentItem, "Done"); // step name was "Clearing RAID controller configuration"
                        m_progForm.UpdatePercentage(currentItem, "100%");


                        // Bind a LUN (Bind a object)
                        time_now = TimeNow();
                        // Binding runs inline rather than through PerformStep; BindLuns adds one
                        // child row per LUN and moves this row's percentage as each pair is bound.
                        currentItem = "Binding LUNs";
                        m_progForm.AddItem(currentItem, "", time_now, "0%");
                        BindLuns();

                        m_progForm.UpdateComment(currentItem, "Done");
                        m_progForm.UpdatePercentage(currentItem, "100%");


                    }
                    catch (Exception e) 
                    {
                        // Cancellation passes through with its exact message so the error event
                        // reports it unchanged. Any other failure in this block is marked on the
                        // current row and rewrapped with the binding prefix, even when it came
                        // from the prompt, offline or clear steps.
                        if (e.Message.Equals("Canceled by user"))
                            throw e;

                        m_progForm.ErrorInStep(currentItem, e.Message);
                        throw new Exception("Failed to bind the LUNs. " + e.Message);
                    }
                    #endregion Unbinding and Binding the LUN's

                    // MakeFS writes its own progress text into this row and also sets the client
                    // registry values on the target host, so a registry failure fails this step
                    // too.
                    PerformStep("Making media file system", MakeFS, "Failed to make SNFS file system.");

                    //try to bring up SNFS client right away.  If this fails, we can perform the other steps and do this again after a re-boot
                    if (!forceReboot)
                    {
                        // Skipped after a confirmed wipe because a reboot is already required; as
                        // a soft step, a failed mount marks a pending reboot instead of ending the
                        // run.
                        PerformStep("Mounting media volume", BringUpSNFSClient, "Mount of media volume failed", true);
                    }

                    // The proxy volume and its share are created only when K2CentralType() is not
                    // 1; MakeProxyFS itself also throws for 1.
                    if (m_su.K2CentralType() != 1) // does NOT equal Sports system
                    {
                        // Make Proxy FS
                        try
                        {
                            time_now = TimeNow();
                            currentItem = "Create proxy file system";
                            m_progForm.AddItem(currentItem, "", time_now, "0%");
                            // Creates the NTFS volume that MakeProxyFS assigns to drive letter P,
                            // which the next block shares as P:\.
                            MakeProxyFS();
                            m_progForm.UpdateComment(currentItem, "Done");
                            m_progForm.UpdatePercentage(currentItem, "100%");
                        }
                        catch (Exception e)
                        {
                            m_progForm.ErrorInStep(currentItem, e.Message);
                            throw new Exception("Failed to make proxy file system. " + e.Message);
                        }

                        // Share proxy volume
                        try
                        {
                            time_now = TimeNow();
                            currentItem = "Sharing proxy file system";
                            m_progForm.AddItem(currentItem, "", time_now, "0%");
                            // CreateShare keeps, repoints or creates the share named Proxy,
                            // depending on what already exists on the target host.
                            CreateShare(@"P:\", "Proxy", "Proxy volume SMB share");
                            m_progForm.UpdateComment(currentItem, "Done");
                            m_progForm.UpdatePercentage(currentItem, "100%");
                        }
                        catch (Exception e)
                        {
                            m_progForm.ErrorInStep(currentItem, e.Message);
                            throw new Exception("Failed to share proxy volume. " + e.Message);
                        }
                    }

                    // Start services
                    try
                    {
                        time_now = TimeNow();
                        currentItem = "Starting GV services";
                        m_progForm.AddItem(currentItem, "", time_now, "0%");
                        // When a reboot is already pending, the services are not started and the
                        // row records the skip; the run still goes on to the media share step.
                        if (needsReboot)
                        {
                            m_progForm.UpdateComment(currentItem, "Skipped pending reboot");
                            m_progForm.UpdatePercentage(currentItem, "");
                        }
                        else
                        {
                            StartServices();
                            m_progForm.UpdateComment(currentItem, "Done");
                            m_progForm.UpdatePercentage(currentItem, "100%");
                        }
                    }
                    catch (Exception x)
                    {
                        // A start failure does not end the run: the row shows the error, and the
                        // run is reported as needing a reboot at this step.
                        m_progForm.UpdateComment(currentItem, x.Message);
                        m_progForm.UpdatePercentage(currentItem, "");
                        needsReboot = true;
                        rebootStep = currentItem;
                    }

                    // Make media volume
                    try
                    {
                        time_now = TimeNow();
                        currentItem = "Sharing media file system";
                        m_progForm.AddItem(currentItem, "", time_now, "0%");
                        // Make share
                        CreateShare(@"V:\", "V", "Media volume SMB share");
                        m_progForm.UpdateComment(currentItem, "Done");
                        m_progForm.UpdatePercentage(currentItem, "100%");
                    }
                    catch (Exception e)
                    {
                        m_progForm.ErrorInStep(currentItem, e.Message);
                        throw new Exception("Failed to make media share \"V\". " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Handler exceptions are swallowed so the method never throws to its caller; the
                // return skips both the reboot and the complete events.
                try
                {
                    if (onInitStorageError != null)
                        onInitStorageError(this, new MsgEventArgs(e.Message, 0));
                }
                catch
                {
                }
                return;
            }

            // Reached only when every run finished without a hard failure; the last run's
            // needsReboot decides which event is raised.
            if (needsReboot)
            {
                try
                {
                    if (onInitStorageReboot != null)
                        onInitStorageReboot(this, new MsgEventArgs(rebootStep, 0));
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    if (onInitStorageComplete != null)
                        onInitStorageComplete(this, new EventArgs());
                }
                catch
                {
                }
            }

        }
        #endregion public method


        /// <summary>
        /// From having performed storage discovery or from external storage utility from C# client (CLr).
        /// This is not only for Disovery.
        /// </summary>
        private void RefreshStorageDescription()
        {
            // Reloads the description in three stages, each with its own message: Initialize on
            // m_su, then PopulateStorageTree into XML, then parsing. Every failure is marked on
            // the current row and rethrown as a plain Exception. COM failures show the error code
            // in hex; for example, an ErrorCode of -2147467259 prints as 80004005.
            try
            {
                m_su.Initialize();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                string msg = string.Format("Failed to discover the storage system. Error code: {0:x}.", e.ErrorCode);
                m_progForm.ErrorInStep(currentItem, msg);
                throw new Exception(msg);
            }
            catch (Exception e)
            {
                string msg = "Failed to discover the storage system. " + e.Message;
                m_progForm.ErrorInStep(currentItem, msg);
                throw new Exception(msg);
            }

            try
            {
                m_strXml = m_su.PopulateStorageTree();
            }
            catch (Exception e)
            {
                string msg = "Failed to populate the storage tree. " + e.Message;
                m_progForm.ErrorInStep(currentItem, msg);
                throw new Exception(msg);
            }

            // An empty result counts as a failure, because the later XPath queries need the Data
            // element to be present.
            if (m_strXml.Length <= 0)
            {
                string msg = "Failed to populate the storage tree.";
                m_progForm.ErrorInStep(currentItem, msg);
                throw new Exception(msg);
            }

            try
            {
                if (m_doc == null)
                    m_doc = new XmlDocument();
                // Clears the previous tree so that a refresh replaces the description instead of
                // mixing the old and new content.
                m_doc.RemoveAll();
                m_doc.LoadXml(m_strXml);

                m_manager = new XmlNamespaceManager(m_doc.NameTable);
                // Every XPath in this class uses the ns prefix, and this maps that prefix to the
                // namespace of the description's elements.
                m_manager.AddNamespace("ns", @"x-schema:#Schema1"); // define a namespace element
                System.GC.Collect();
            }
            catch (Exception e)
            {
                m_progForm.ErrorInStep(currentItem, "Failed to populate the Storage Manager");
                throw new Exception("Failed to populate the storage description. " + e.Message);
            }
        }

        /// <summary>
        /// Reads m_doc as last loaded. It requires exactly one Vendor under Data and exactly one
        /// Controller under that Vendor, and throws with the count found otherwise. It returns true
        /// only when the controller has a Bound element containing at least one Lun; a missing or
        /// empty Bound element returns false.
        /// </summary>
        private bool AreLunsBound()
        {
            // 1
            XmlElement root = m_doc.DocumentElement;

            // 2
            XmlNode nodeData = root.SelectSingleNode("//ns:Data", m_manager);

            // 3
            XmlNodeList list_nodeVendor = nodeData.SelectNodes("descendant::ns:Vendor", m_manager);
            if (list_nodeVendor.Count != 1)
            {
                throw new Exception(string.Format("Encountered {0} vendors in the storage description XML from {1}.  There should be exactly one.",
                                                  list_nodeVendor.Count, m_priFsmName));
            }
            XmlNode nodeVendor = list_nodeVendor.Item(0);

            // 4
            XmlNodeList list_nodeController = nodeVendor.SelectNodes("descendant::ns:Controller", m_manager);
            if (list_nodeController.Count != 1)
            {
                throw new Exception(string.Format("Found {0} controllers on {1}.  There should be exactly one.",
						list_nodeController.Count, m_priFsmName));
            }
            XmlNode nodeController = list_nodeController.Item(0);

            // 5.  "Bound"
            XmlNode nodeBound = nodeController.SelectSingleNode("descendant::ns:Bound", m_manager);
            if (nodeBound == null)
            {
                return false;
            }

            // 6.  "Lun".
            XmlNodeList nodeListLun = nodeBound.SelectNodes("descendant::ns:Lun", m_manager);

            if (nodeListLun.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Clears the configuration of the single controller named in m_doc through m_su, then
        /// waits one second; the caller reloads the description afterwards and stops the run if
        /// LUNs still appear bound.
        /// </summary>
        private void UnBindLuns()
        {
            m_su.ClearControllerConfiguration(GetVendor(), GetController());

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Follows the same Data and Vendor path as AreLunsBound, applies the same exactly-one
        /// check, and returns the VendorName attribute of that Vendor.
        /// </summary>
        private string GetVendor() {
            // 1
            XmlElement root = m_doc.DocumentElement;

            // 2
            XmlNode nodeData = root.SelectSingleNode("//ns:Data", m_manager);

            // 3
            XmlNodeList list_nodeVendor = nodeData.SelectNodes("descendant::ns:Vendor", m_manager);
            if (list_nodeVendor.Count != 1)
            {
                throw new Exception(string.Format("Encountered {0} vendors in the storage description XML from {1}.  There should be exactly one.",
                                                    list_nodeVendor.Count, m_priFsmName));
            }
            XmlNode nodeVendor = list_nodeVendor.Item(0);

            string vendorName = nodeVendor.Attributes["VendorName"].Value;

            return vendorName;
        }

        /// <summary>
        /// Applies the same single-Vendor and single-Controller checks as AreLunsBound and returns
        /// the ControllerName attribute; BindLuns calls it once per LUN, so each call reads the
        /// freshly reloaded m_doc.
        /// </summary>
        private string GetController() {
            // 1
            XmlElement root = m_doc.DocumentElement;

            // 2
            XmlNode nodeData = root.SelectSingleNode("//ns:Data", m_manager);

            // 3
            XmlNodeList list_nodeVendor = nodeData.SelectNodes("descendant::ns:Vendor", m_manager);
            if (list_nodeVendor.Count != 1)
            {
                throw new Exception(string.Format("Encountered {0} vendors in the storage description XML from {1}.  There should be exactly one.",
                                                    list_nodeVendor.Count, m_priFsmName));
            }
            XmlNode nodeVendor = list_nodeVendor.Item(0);

            // 4
            XmlNodeList list_nodeController = nodeVendor.SelectNodes("descendant::ns:Controller", m_manager);
            if (list_nodeController.Count != 1)
            {
                throw new Exception(string.Format("Found {0} controllers on {1}.  There should be exactly one.",
                                                    list_nodeController.Count, m_priFsmName));
            }
            XmlNode nodeController = list_nodeController.Item(0);

            // 4-1;
            string controllerName = nodeController.Attributes["ControllerName"].Value;

            return controllerName;
        }

        /// <summary>
        /// Pairs the unbound disks in document order and binds each pair as one LUN through m_su,
        /// with binding mode 3, cache off and verify on. Example: five unbound disks give numLuns =
        /// 2, binding disks 0 and 1, then 2 and 3, and leaving the fifth disk unbound; the parent
        /// row moves to 50%, then 100%. Having no unbound disks throws before anything is bound.
        /// </summary>
        private void BindLuns()
        {
            ArrayList disks = GetUnboundDisks();
            if (disks.Count <= 0)
            {
                throw new Exception("There are no available disks for binding.");
            }

            string vendorName = GetVendor();
            string controllerName = GetController();
            int binding = 3;
            int cacheEnabled = 0;
            int verifyEnabled = 1;

            // A K2CentralType() of 1 is rejected with an exception before any disk is bound.
            if (m_su.K2CentralType() == 1)
            {
                binding = 1;
                throw new Exception("K2 Central sports system raid support has not been implemented.");
            }

            // Integer division drops an odd last disk; a single disk gives zero LUNs, so the loop
            // does nothing and the parent row keeps its 0%.
            int numLuns = disks.Count / 2; // unpaired LUNs not supported in this release

            for (int i = 0; i < numLuns; i++)
            {
                string time_now = TimeNow();
                string stepName = string.Format("Binding LUN{0}", i);   
                m_progForm.UpdateComment(currentItem, stepName);

                // Each LUN gets its own row, named Binding LUN0, Binding LUN1 and so on, while the
                // parent row's comment shows the same name.
                m_progForm.AddItem(stepName, "Binding on " + GetController(), time_now, "0%");
                long lunIdentifier = -1;
                
                ArrayList diskList = new ArrayList(2);
                diskList.Add(disks[2 * i]);
                diskList.Add(disks[2 * i + 1]);
                try {
                    // A COM failure is rethrown with its hex code and the text from
                    // Utils.GetErrMsg; any other failure keeps only its message. Either way, no
                    // later pair is bound.
                    m_su.BindLun(vendorName, controllerName, binding, diskList, cacheEnabled, verifyEnabled, 0, out lunIdentifier);
                } catch (Exception e) {
                    string msg = string.Format("Error: {0}", e.Message);
                    if (e is System.Runtime.InteropServices.COMException) {
                        var ex = (System.Runtime.InteropServices.COMException)e;
                        msg = string.Format("Error: {0:x}, {1}", ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
                        throw new Exception(msg);
                    } else {
                        throw new Exception(msg);
                    }
                }

                Thread.Sleep(3000);
                m_progForm.UpdateComment(stepName, "Done");
                m_progForm.UpdatePercentage(stepName, "100%");
                // Integer percentage of pairs done; with 3 LUNs this gives 100*1/3 = 33%, then
                // 66%, then 100%.
                m_progForm.UpdatePercentage(currentItem, string.Format("{0:d}%", ((100 * (i + 1))) / numLuns));

                // Reloads the description after each bind so that the next iteration's
                // GetController and the later steps see the new Bound and Unbound state; the disk
                // list itself is not read again.
                RefreshStorageDescription();
            }
        }

        /// <summary>
        /// Obtains a FileSystemMgr proxy on the target host and reads its logical disk list. It
        /// builds configuration files from that list and creates the file system from the returned
        /// path. Finally it writes the client registry values. Progress text goes into the current
        /// row, with 0% while the configuration files are built and 30% before creation.
        /// </summary>
        private void MakeFS()
        {
            m_progForm.UpdateComment(currentItem, "Creating configuration files");
            m_progForm.UpdatePercentage(currentItem, "0%");

            Thread.Sleep(5000);

            IFileSystemMgr2 fileSystemMgr = null;

            try
            {
                // The try covers only obtaining the proxy; failures in the later calls on it
                // propagate unwrapped to PerformStep, which adds the step's error message.
                fileSystemMgr = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), "tcp://" +
                                                                                                m_priFsmName + ":" +
                                                                                                m_storageMgrPortNum + "/FileSystemMgr");
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create the File System Manager. " + e.Message);
            }

            // Get related information..
            fileSystemMgr.GetSystemType();

            // Set advanced settings.
            bool enableHfs = true;
            // set this dynamically based on the number of disks and device type
            int maxDisks = 650;
            // Raises the disk limit passed to CreateConfigFilesEx2 from 650 to 800 when
            // K2CentralType() is 1.
            if (m_su.K2CentralType() == 1)
                maxDisks = 800;

            // Make config files.
            ArrayList logicalDisksInfoList = new ArrayList();

            try
            {
                logicalDisksInfoList = fileSystemMgr.GetLogicalDisksInfo();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to get the logical disks information. " + e.Message);
            }

            string verifyFilename = "";
            string fileName = "";
            int logicalVolumeNum = 0;
            int doSlice = 1;

            // The returned path is the configuration that CreateFileSystem uses next, together
            // with the host name; the empty file names, the zero volume number and the slicing
            // flag are passed as given.
            string configFilePath = fileSystemMgr.CreateConfigFilesEx2(false, // autoLun, 
                                                                       enableHfs, 
                                                                       maxDisks, 
                                                                       logicalDisksInfoList, 
                                                                       false, // enableStriped, 
                                                                       verifyFilename, 
                                                                       fileName, 
                                                                       logicalVolumeNum, 
                                                                       doSlice,  
                                                                       0); // new Turbo Stager

            m_progForm.UpdateComment(currentItem, "Making new file system");
            m_progForm.UpdatePercentage(currentItem, "30%");
            // PerformStep sets the row to 100% only after this call and the registry writes below
            // have both returned.
            fileSystemMgr.CreateFileSystem(configFilePath, m_priFsmName, 0);

            SetSNFSClientRegistryKeys();
        }

        #region disk management

        // This method will return all disks which are available to be bound, those
        // for which the Unbound Node holds a Disk node.
        private ArrayList GetUnboundDisks()
        {
            ArrayList diskList = new ArrayList();
            // 1.
            XmlElement root = m_doc.DocumentElement;

            // 2.
            XmlNode nodeData = root.SelectSingleNode("//ns:Data", m_manager);

            // 3.
            // Search for the one and only "Vendor" in the Data node.
            // Not even certain of a case in which there would be more than one.
            XmlNodeList list_nodeVendor = nodeData.SelectNodes("descendant::ns:Vendor", m_manager);
            if (list_nodeVendor.Count != 1)
            {
                throw new Exception(string.Format("Encountered {0} vendors in the storage description XML from {1}.  There should be exactly one.",
                                                    list_nodeVendor.Count, m_priFsmName));
            }
            XmlNode nodeVendor = list_nodeVendor.Item(0);
            string vendorName = nodeVendor.Attributes["VendorName"].Value;

            // 4.
            // "Controller:  also unlikely to be more than one.
            XmlNodeList list_nodeController = nodeVendor.SelectNodes("descendant::ns:Controller", m_manager);
            if (list_nodeController.Count != 1)
            {
                throw new Exception(string.Format("Found {0} controllers on {1}.  There should be exactly one.",
                                                    list_nodeController.Count, m_priFsmName));
            }
            XmlNode nodeController = list_nodeController.Item(0);

            // 4-1;
            string controllerName = nodeController.Attributes["ControllerName"].Value;

            // 5.
            XmlNode nodeUnbound = nodeController.SelectSingleNode("descendant::ns:Unbound", m_manager);

            if (nodeUnbound == null)
            {
                return diskList;
            }

            // 6.  "Disk" nodes.
            XmlNodeList nodeListDisk = nodeUnbound.SelectNodes("descendant::ns:Disk", m_manager);

            // 7.
            foreach (XmlNode oneDiskNode in nodeListDisk)
            {
                diskList.Add(oneDiskNode.Attributes[@"DiskName"].Value);
            }

            return diskList;
        }
        #endregion disk management

        #region server management
        private bool IsLocalhost(string hostname)
        {
            if (hostname.ToLower().Equals("localhost") ||
                hostname.ToLower().Equals(Environment.MachineName.ToLower()))
            {
                return true;
            }

            IPHostEntry entry = Dns.GetHostEntry(Environment.MachineName);
            foreach(IPAddress ipAddress in entry.AddressList)
            {
                if (hostname.Equals(ipAddress.ToString()))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion server management

        /// <summary>
        /// Obtains the FileSystemMgr proxy the same way as MakeFS and asks it to stop the file
        /// system; TakeSystemOffline calls it only after every service has stopped.
        /// </summary>
        private void StopFileSystem()
        {
            // obtain the base remote object for the file system on the specified storage server
            IFileSystemMgr2 fileSystemMgr = null;
            try
            {
                fileSystemMgr = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), "tcp://" +
                                                                                                m_priFsmName + ":" +
                                                                                                m_storageMgrPortNum + "/FileSystemMgr");
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create the File System Manager. " + e.Message);
            }
            if (fileSystemMgr != null)
            {
                // stop the file system on the specified storage server
                fileSystemMgr.StopFileSystem();
            }
        }

        /// <summary>
        /// Asks the remote FileSystemMgr to remount the volume. A return of zero means the volume
        /// is mounted; any non-zero return is reported as the timeout error in the message.
        /// </summary>
        private void BringUpSNFSClient()
        {
            // obtain the base remote object for the file system on the specified storage server
            IFileSystemMgr2 fileSystemMgr = null;
            try
            {
                fileSystemMgr = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), "tcp://" +
                                                                                                m_priFsmName + ":" +
                                                                                                m_storageMgrPortNum + "/FileSystemMgr");
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create the File System Manager. " + e.Message);
            }
            if (fileSystemMgr != null)
            {
                // remount the file system on the specified storage server
                int retVal = fileSystemMgr.RemountVolume();
                if (retVal != 0)
                {
                    throw new Exception("Encountered timeout error when attempting to bring up the file system on " + m_priFsmName);
                }
            }
        }

        /// <summary>
        /// Writes fixed DWORD values through SetRemoteRegistry, all under HKEY_LOCAL_MACHINE in the
        /// 32-bit registry view of the target host. Twelve go under the V: mount entry, one under
        /// its ProxyGlobal subkey, and two under Software keys. Each write builds its own WMI
        /// scope. The first write that fails throws, so the values after it are not written.
        /// </summary>
        private void SetSNFSClientRegistryKeys()
        {
            // snfs client confg settings in registry
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "MountOptions",        14942340, RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "CacheBufSize",        1048576,  RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "BufCacheAutoDmaRdLen",1048576,  RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "BufCacheAutoDmaWrtLen",1048576,  RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "BufferCacheCap",      1024,     RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:\ProxyGlobal",  "WindowSize",          64,       RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "Threads",             16,       RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "BufCacheIods",        12,       RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "BufCacheReadAhead",   16,       RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "CacheHoldSecs",       0,        RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "CacheLowWaterMark",   20000,    RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "CacheHighWaterMark",  60000,    RegistryValueKind.DWord, RegistryView.Registry32);
            SetRemoteRegistry(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Cvfs\Parameters\Fstab\V:",               "CacheMax",            80000,    RegistryValueKind.DWord, RegistryView.Registry32);

            // MAN client config settings in registry.
            SetRemoteRegistry(RegistryHive.LocalMachine, @"Software\IxmeZo Group\MAN\vfs", "0FsStripeSize", 1048576, RegistryValueKind.DWord, RegistryView.Registry32);

            // set the video buffer size in every device's registry
            SetRemoteRegistry(RegistryHive.LocalMachine, @"Software\IxmeZo Group\Streaming", "VideoBufferSizeInKb", 1024, RegistryValueKind.DWord, RegistryView.Registry32);

        }

        /// <summary>
        /// Writes one registry value on m_priFsmName through the WMI StdRegProv class in
        /// root\default. For a 32-bit or 64-bit view it adds the __ProviderArchitecture and
        /// __RequiredArchitecture context values so that the provider works in that registry view;
        /// Default adds nothing. Any non-zero ReturnValue throws with the key, the host and the
        /// code.
        /// </summary>
        private void SetRemoteRegistry(RegistryHive hive, string key, string value, object data, RegistryValueKind kind, RegistryView view = RegistryView.Default)
        {
            ManagementScope wmiScope = CreateManagementScopeWithCredentials("\\root\\default");
            if (view == RegistryView.Registry64)
            {
                wmiScope.Options.Context.Add("__ProviderArchitecture", 64);
                wmiScope.Options.Context.Add("__RequiredArchitecture", true);
            }
            else if (view == RegistryView.Registry32)
            {
                wmiScope.Options.Context.Add("__ProviderArchitecture", 32);
                wmiScope.Options.Context.Add("__RequiredArchitecture", true);
            }
            ManagementPath wmiPath = new ManagementPath("StdRegProv");
            ManagementClass c = new ManagementClass(wmiScope, wmiPath, null);

            uint hivePrefix;
            // Translates the .NET hive into the predefined HKEY handle value that StdRegProv
            // expects in hDefKey; LocalMachine and any hive not listed, such as PerformanceData,
            // map to HKEY_LOCAL_MACHINE.
            switch (hive)
            {
                case (RegistryHive.ClassesRoot):
                    hivePrefix = 0x80000000;
                    break;
                case (RegistryHive.CurrentUser):
                    hivePrefix = 0x80000001;
                    break;
                case (RegistryHive.Users):
                    hivePrefix = 0x80000003;
                    break;
                case (RegistryHive.CurrentConfig):
                    hivePrefix = 0x80000005;
                    break;
                case (RegistryHive.LocalMachine):
                default:
                    hivePrefix = 0x80000002;
                    break;
            }

            string methodName;
            ManagementBaseObject inParams;
            // Only String is written as a string, and every other kind goes through SetDWORDValue.
            // Convert.ToUInt32 throws OverflowException for data outside 0 to 4294967295, e.g. a
            // negative int.
            switch (kind)
            {
                case (RegistryValueKind.String):
                    methodName = "SetStringValue";
                    inParams = c.GetMethodParameters(methodName);
                    inParams["sValue"] = Convert.ToString(data);
                    break;
                default:
                    methodName = "SetDWORDValue";
                    inParams = c.GetMethodParameters(methodName);
                    inParams["uValue"] = Convert.ToUInt32(data);
                    break;
            }
            inParams["hDefKey"] = hivePrefix;
            inParams["sSubKeyName"] = key;
            inParams["sValueName"] = value;

            // The provider reports errors through ReturnValue instead of throwing, which is why
            // the code checks that value explicitly.
            ManagementBaseObject outParams = c.InvokeMethod(methodName, inParams, null);
            uint ret = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
            if (ret != 0)
            {
                throw new Exception(string.Format("Unable to write registry key {0} on system {1}.  Return value: {2}.", key, m_priFsmName, ret));
            }
        }

        private ManagementScope CreateManagementScopeWithCredentials(string wmiPath = "\\root\\cimv2")
        {
            string scopePath = string.Format(@"\\{0}{1}", m_priFsmName, wmiPath);
            ManagementScope wmiScope;
            if (!IsLocalhost(m_priFsmName))
            {
                ConnectionOptions wmiConnectionOptions = new ConnectionOptions();
                if (string.IsNullOrEmpty(m_userCredentials.Domain))
                    wmiConnectionOptions.Username = (m_userCredentials.UserName);
                else
                    wmiConnectionOptions.Username = (m_userCredentials.Domain + @"\" + m_userCredentials.UserName);
                wmiConnectionOptions.Password = (m_userCredentials.Password);
                wmiConnectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                wmiConnectionOptions.EnablePrivileges = true;
                wmiScope = new ManagementScope(scopePath, wmiConnectionOptions);
            }
            else
                wmiScope = new ManagementScope(scopePath);
                
            return wmiScope;
        }

        /// <summary>
        /// Binary form of the well-known Everyone (World) SID. It is used as the trustee of new
        /// ACEs and to recognise an existing Everyone entry by byte comparison.
        /// </summary>
        private byte[] GetEveryoneSID()
        {
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            byte[] everyoneBytes = new byte[everyone.BinaryLength];
            everyone.GetBinaryForm(everyoneBytes, 0);
            return everyoneBytes;
        }

        /// <summary>
        /// Builds a Win32_Ace object with the Everyone trustee and the access mask that CreateShare
        /// compares against as full control; the flags and type values are passed as given.
        /// </summary>
        private ManagementObject GetEveryoneFullControlACE(ManagementScope wmiScope)
        {
            ManagementObject wmiEveryoneTrustee = new ManagementClass(wmiScope, new ManagementPath("Win32_Trustee"), null);
            wmiEveryoneTrustee["SID"] = GetEveryoneSID();

            ManagementObject wmiEveryoneFullControlACE = new ManagementClass(wmiScope, new ManagementPath("Win32_Ace"), null);
            wmiEveryoneFullControlACE["AccessMask"] = 2032127;
            wmiEveryoneFullControlACE["AceFlags"] = 3;
            wmiEveryoneFullControlACE["AceType"] = 0;
            wmiEveryoneFullControlACE["Trustee"] = wmiEveryoneTrustee;

            return wmiEveryoneFullControlACE;
        }

        /// <summary>
        /// Makes sure shareName exists on the target host, points to folderPath, and gives Everyone
        /// full control. A share with that name but another path is deleted and recreated. A share
        /// that matches on both name and path is kept, and only its permissions are checked. Names
        /// and paths compare case-insensitively, so p:\ matches P:\.
        /// </summary>
        private void CreateShare(string folderPath, string shareName, string description)
        {
            ManagementScope wmiScope = CreateManagementScopeWithCredentials();
            ManagementClass win32Share = new ManagementClass(wmiScope, new ManagementPath("Win32_Share"), new ObjectGetOptions());
            bool alreadyShared = false;
            foreach (ManagementObject wmiShare in win32Share.GetInstances())
            {
                if (wmiShare["Name"].ToString().Equals(shareName, StringComparison.OrdinalIgnoreCase))
                {
                    if (wmiShare["Path"].ToString().Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        m_progForm.UpdateComment(currentItem, string.Format("{0} exists and points to the right path", shareName));
                        alreadyShared = true;
                        break;
                    }
                    else
                    {
                        m_progForm.UpdateComment(currentItem, string.Format("{0} share already existed, but pointed to the wrong path.  {0} will now point to {1}.", shareName, folderPath));
                        // Deleting leaves alreadyShared false, so the block below recreates the
                        // share at the requested path.
                        wmiShare.Delete();
                        break;
                    }
                }
            }
            if (!alreadyShared)
            {
                ManagementClass wmiSecurityDescriptor = new ManagementClass("Win32_SecurityDescriptor");
                wmiSecurityDescriptor["ControlFlags"] = 4;
                // The DACL of a new share holds only the single Everyone ACE built for this scope.
                wmiSecurityDescriptor["DACL"] = new object[] { GetEveryoneFullControlACE(wmiScope) };
                // Corresponding network path: \\<hostname>\Proxy
                ManagementBaseObject inParams = win32Share.GetMethodParameters("Create");
                inParams["Description"] = description;
                inParams["Name"] = shareName;
                inParams["Path"] = folderPath;
                inParams["Type"] = 0; // Disk type.
                inParams["Access"] = wmiSecurityDescriptor; // SecurityDescriptor for the share access.

                ManagementBaseObject outParams = win32Share.InvokeMethod("Create", inParams, null);
                uint ret = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
                /* If it fails to create share (e.g. insufficient access rights) */
                if (ret != 0)
                {
                    // With a reboot pending, return code 24 is reported as a share created with a
                    // reboot note rather than as an error; any other non-zero code throws.
                    if (needsReboot && ret == 24)
                        m_progForm.UpdateComment(currentItem, string.Format("Created {0} share, but reboot is pending for file system access.", shareName, folderPath));
                    else
                        throw new Exception(string.Format("Unable to create share {0} for path {1}.  Return value: {2}.", shareName, folderPath, ret));
                }
                else
                    m_progForm.UpdateComment(currentItem, string.Format("Successfully created {0} share, pointing to {1}.", shareName, folderPath));
            }
            else
            {
                // Make sure Everyone has full control of the existing share.
                ManagementClass wmiSecuritySetting = new ManagementClass(wmiScope, new ManagementPath("Win32_LogicalShareSecuritySetting"), new ObjectGetOptions());
                // Finds the share's security setting by name and rewrites its DACL only when
                // Everyone lacks the full-control mask or is missing from the list.
                foreach (ManagementObject shareObject in wmiSecuritySetting.GetInstances())
                {
                    if (shareObject["Name"].ToString().Equals(shareName, StringComparison.OrdinalIgnoreCase))
                    {
                        bool modified = false; // Track if we changed Everyone to Full Control.
                        // GetSecurityDescriptor
                        InvokeMethodOptions opt = new InvokeMethodOptions();
                        var outParams = shareObject.InvokeMethod("GetSecurityDescriptor", null, opt);
                        uint ret = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
                        // A failure to read the descriptor ends the step, since the DACL cannot be
                        // checked without it.
                        if (ret != 0)
                        {
                            throw new Exception(string.Format("Unable to set security descriptor for share {0}.  Return value: {1}.", shareName, ret));
                        }
                        ManagementBaseObject wmiSecurityDescriptor = outParams.Properties["Descriptor"].Value as ManagementBaseObject;
                        ManagementBaseObject[] aceList = wmiSecurityDescriptor["DACL"] as ManagementBaseObject[];
                        ManagementObject wmiFullControlACE = GetEveryoneFullControlACE(wmiScope);
                        if (aceList == null) // will be null for shares on an NTFS drive.
                        {
                            aceList = new ManagementBaseObject[] { wmiFullControlACE };
                        }
                        else
                        {
                            bool hasEveryoneGroup = false;
                            int idx = 0;
                            // Scans the ACEs for the Everyone SID; when Everyone is found, idx
                            // stops at that entry, and otherwise it ends equal to the array
                            // length.
                            foreach (ManagementBaseObject oneACE in aceList)
                            {
                                var trustee = oneACE["Trustee"] as ManagementBaseObject;
                                var sid = (byte[])(trustee["SID"]);
                                if (sid.SequenceEqual(GetEveryoneSID()))
                                {
                                    hasEveryoneGroup = true;
                                    uint mask = Convert.ToUInt32(oneACE.Properties["AccessMask"].Value);
                                    if (2032127 == mask)
                                    {
                                       break; // Everyone already has full control.
                                    }
                                    else
                                    {
                                        modified = true;
                                        oneACE["AccessMask"] = 2032127;
                                        aceList[idx] = oneACE;  // Not sure why we need to set it.  It works without this.
                                        break;
                                    }
                                }
                                idx++;
                            }
                            // When Everyone's mask was raised and its entry is not already last,
                            // the entry is moved to the end by shifting the later entries down.
                            // Example: three ACEs with Everyone at index 0 become the old entries
                            // 1 and 2 followed by Everyone.
                            if (modified && (aceList.Length > (idx+1)))
                            {
                                // Reorder the ACE array to put the Everyone entry last.
                                ManagementBaseObject entry = aceList[idx];
                                for (int j = idx + 1; j < aceList.Length; j++)
                                {
                                    aceList[j - 1] = aceList[j];
                                }
                                aceList[aceList.Length - 1] = entry;
                            }
                            else if (!hasEveryoneGroup)
                            {
                                Array.Resize(ref aceList, aceList.Length + 1);
                                aceList[aceList.Length - 1] = wmiFullControlACE;
                                modified = true; // We have changed it, so it must be written back.
                            }
                        }
                        // The descriptor is written back only after a change, so a share whose
                        // Everyone entry already has full control is left untouched.
                        if (modified)
                        {
                            m_progForm.UpdateComment(currentItem, string.Format("Modifying permissions for {0} share.", shareName));
                            wmiSecurityDescriptor["DACL"] = aceList;
                            var inParams = shareObject.GetMethodParameters("SetSecurityDescriptor");
                            inParams["Descriptor"] = wmiSecurityDescriptor;
                            var outParams2 = shareObject.InvokeMethod("SetSecurityDescriptor", inParams, null);
                            ret = Convert.ToUInt32(outParams2.Properties["ReturnValue"].Value);
                            if (ret != 0)
                            {
                                throw new Exception(string.Format("Unable to set share permissions for {0} on system {1}.  Return value: {2}.", shareName, m_priFsmName, ret));
                            }
                        }
                        break; // We have checked this share.  That's all we need.
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new WMI scope and scans every Win32_Service instance for a case-insensitive
        /// name match, returning null when none matches. The polling loops call it on every check,
        /// so each check repeats the full scan.
        /// </summary>
        private ManagementObject GetServiceInstance(string service)
        {
            ManagementScope wmiScope = CreateManagementScopeWithCredentials();
            // check for service existence
            ManagementClass wmiService = new ManagementClass(wmiScope, new ManagementPath("Win32_Service"), new ObjectGetOptions());
            foreach (ManagementObject wmiServiceInstance in wmiService.GetInstances())
            {
                if (wmiServiceInstance["Name"].ToString().Equals(service, StringComparison.OrdinalIgnoreCase))
                {
                    return wmiServiceInstance;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows a modal MessageBox on the initialization thread and waits for the user. No throws
        /// the exact text Canceled by user, which InitializeStorageProc matches by string; Yes sets
        /// forceReboot, so the run skips the mount and ends with a reboot report.
        /// </summary>
        private void PromptUser()
        {
            m_progForm.UpdateComment(currentItem, "Confirming initialization action");
            if (DialogResult.No == MessageBox.Show("The server \"" + m_priFsmName + "\" has an existing storage configuration.  Re-initializing the storage system" +
                " will remove all clips and media from the server.\r\n\r\nWould you like to continue?\r\n\r\n" +
                "If you press \"Yes\", all media data will be unrecoverable.\r\nBefore pressing \"Yes\", you must manually shut down any Summit clients that are currently connected to this K2 Central.",
                "Would you like to re-initialize media storage?", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
            {
                throw new Exception("Canceled by user");
            }

            forceReboot = true;
        }

        /// <summary>
        /// Stops the services first and the file system second. Called as a soft step, so a failure
        /// in either only marks a pending reboot, and a service failure means StopFileSystem is not
        /// reached.
        /// </summary>
        private void TakeSystemOffline()
        {
            StopServices();
            StopFileSystem();
        }

        /// <summary>
        /// Stops six services one after another; the first failure throws and leaves the remaining
        /// services untouched. The percentage strings passed are +20% followed by +10% five times,
        /// +70% in all.
        /// </summary>
        private void StopServices()
        {
            // Stop FTP
            m_progForm.UpdateComment(currentItem, "Stopping service ftpd");
            m_progForm.UpdatePercentage(currentItem, "+20%");
            StopService("ftpd");

            // Stop WebStore
            m_progForm.UpdateComment(currentItem, "Stopping service fmfhttpsvc");
            m_progForm.UpdatePercentage(currentItem, "+10%");
            StopService("fmfhttpsvc");

            // Stop SNMP
            m_progForm.UpdateComment(currentItem, "Stopping service SNMP");
            m_progForm.UpdatePercentage(currentItem, "+10%");
            StopService("SNMP");

            // Stop AppService
            m_progForm.UpdateComment(currentItem, "Stopping service IxmeZo AppService");
            m_progForm.UpdatePercentage(currentItem, "+10%");
            StopService("IxmeZo AppService");


            // Stop MDS
            m_progForm.UpdateComment(currentItem, "Stopping service Metadatasvc");
            m_progForm.UpdatePercentage(currentItem, "+10%");
            StopService("Metadataservice");

            // Stop file system monitor.
            m_progForm.UpdateComment(currentItem, "Stopping service svrmon");
            m_progForm.UpdatePercentage(currentItem, "+10%");
            StopService("svrmon");
        }

        private void StopService(string service)
        {
            // A service that does not exist, or that is already stopped, counts as done and
            // returns at once.
            using (var wmiServiceInstance = GetServiceInstance(service))
            {
                if (null == wmiServiceInstance)
                {
                    return;
                }
                if (wmiServiceInstance["State"].ToString().Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                ManagementBaseObject inParams = wmiServiceInstance.GetMethodParameters("StopService");
                ManagementBaseObject outParams = wmiServiceInstance.InvokeMethod("StopService", inParams, null);
                uint ret = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
                // A non-zero return from the WMI StopService method throws at once, without
                // waiting for the service state.
                if (ret != 0)
                {
                    throw new Exception(string.Format("Unable to stop service \"{0}\" on system {1}.  Return value: {2}.", service, m_priFsmName, ret));
                }
            }

            // Polls up to 60 times with a 500 ms pause each, about 30 seconds in all, fetching a
            // fresh instance each time so that the State value is current.
            for (int i = 0; i < 60; ++i)
            {
                using (var wmiServiceInstance = GetServiceInstance(service))
                {
                    Thread.Sleep(500);
                    if (wmiServiceInstance["State"].ToString().Equals("Stopped", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            throw new Exception(string.Format("Service \"{0}\" on system {1} failed to stop in a timely manner", service, m_priFsmName));
        }

        /// <summary>
        /// Starts svrmon and then the application service; a failure on the first means the second
        /// is not attempted, and the caller turns either failure into a pending reboot.
        /// </summary>
        private void StartServices()
        {
            // start file system monitor.
            m_progForm.UpdateComment(currentItem, "Starting service svrmon");
            StartService("svrmon");

            // Start AppService
            m_progForm.UpdateComment(currentItem, "Starting service IxmeZo AppService");
            m_progForm.UpdatePercentage(currentItem, "+50%");
            StartService("IxmeZo AppService");
        }

        /// <summary>
        /// Unlike StopService, a missing service is an error here. A service that is already
        /// running returns at once. Otherwise the WMI StartService method is invoked, and a
        /// non-zero return throws. The state is then polled up to 60 times at 500 ms, about 30
        /// seconds, until it reads Running, after which a timeout error is thrown.
        /// </summary>
        public void StartService(string service)
        {
            using (var wmiServiceInstance = GetServiceInstance(service))
            {
                if (null == wmiServiceInstance)
                {
                    throw new Exception(string.Format("Failed to find a service named \"{0}\" on {1}", service, m_priFsmName));
                }
                if (wmiServiceInstance["State"].ToString().Equals("Running", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                ManagementBaseObject inParams = wmiServiceInstance.GetMethodParameters("StartService");
                ManagementBaseObject outParams = wmiServiceInstance.InvokeMethod("StartService", inParams, null);
                uint ret = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
                if (ret != 0)
                {
                    throw new Exception(string.Format("Unable to start service \"{0}\" on system {1}.  Return value: {2}.", service, m_priFsmName, ret));
                }
            }

            for (int i = 0; i < 60; ++i)
            {
                using (var wmiServiceInstance = GetServiceInstance(service))
                {
                    Thread.Sleep(500);
                    if (wmiServiceInstance["State"].ToString().Equals("Running", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            throw new Exception(string.Format("Service \"{0}\" on system {1} failed to start in a timely manner", service, m_priFsmName));
        }

        private void RunRemote(string commandLine)
        {
            string[] arg = { commandLine };
            ManagementScope wmiScope = CreateManagementScopeWithCredentials();
            ManagementClass processTask = new ManagementClass(wmiScope, new ManagementPath("Win32_Process"), new ObjectGetOptions());
            processTask.InvokeMethod("Create", arg);
        }

        /// <summary>
        /// Rejects a K2CentralType() of 1, then asks the remote FileSystemMgr to create a Windows
        /// volume with the NTFS, 4096, Proxy and P parameters as given. The resulting P: drive is
        /// what InitializeStorageProc shares next under the name Proxy.
        /// </summary>
        private void MakeProxyFS()
        {
            // If this is a K2 Central-Sports device, there is no proxy file system right now because we don't use a proxy like a non-sports device does.
            if (m_su.K2CentralType() == 1) // equals Sports system
            {
                throw new Exception("Proxy file system is not supported for K2 Central Sports system.");
            }

            // obtain the base remote object for the file system on the specified storage server
            IFileSystemMgr2 fileSystemMgr = null;
            try
            {
                // Obtains the proxy the same way as MakeFS; only obtaining it is wrapped, so a
                // failure inside CreateWindowsFileSystem reaches the caller's catch with its own
                // message.
                fileSystemMgr = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), "tcp://" +
                                                                                                m_priFsmName + ":" +
                                                                                                m_storageMgrPortNum + "/FileSystemMgr");
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create the File System Manager. " + e.Message);
            }
            fileSystemMgr.CreateWindowsFileSystem(-1, // indicate TAO Device
                                                  "NTFS", // part of windows FS parameters
                                                  4096, // part of windows FS parameters
                                                  "Proxy", // part of windows FS parameters
                                                  'P'); // part of windows FS parameters 
        }
    }
}
