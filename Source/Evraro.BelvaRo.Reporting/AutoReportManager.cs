/*
 * Runs scheduled report items on a one-minute timer and keeps their schedule in an XML file. Load
 * fills the item list from the data path plus AutoReportManager.xml. Start creates the timer. Each
 * tick invokes every item whose IsReady returns true against the shared ReportManager, then calls
 * Save to write the items back. Exceptions from items or from saving are wrapped as
 * ReportException and delivered through the ReportException event instead of escaping on the timer
 * thread, and m_Lock makes ticks, Load, Save, Start and Stop take turns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Evraro.BelvaRo.Reporting
{
    /// <summary>
    /// Carries a ReportException to ReportException subscribers; the constructor accepts only that
    /// type, though the property exposes it as Exception.
    /// </summary>
    public class ReportExceptionEventArgs : EventArgs
    {
        private Exception m_Exception;
        public ReportExceptionEventArgs(ReportException exception)
        {
            m_Exception = exception;
        }

        public Exception Exception
        {
            get
            {
                return m_Exception;
            }
        }


    }



    public class AutoReportManager
    {
        /// <summary>
        /// Appended directly to m_DataPath with no separator, so a folder path given as dataPath
        /// must already end with a directory separator.
        /// </summary>
        private const string AutoReportManagerConfigFile = "AutoReportManager.xml";
        public delegate void ReportExceptionEventHandler(object sender, ReportExceptionEventArgs e);
        public event ReportExceptionEventHandler ReportException;


        private Timer m_Timer;
        private IList<AutoReportItem> m_Items;
        private ReportManager m_ReportManager;

        private object m_Lock;
        private string m_DataPath = "";

        public AutoReportManager(ReportManager manager, string dataPath)
        {
            m_Lock = new object();
            
            m_ReportManager = manager;
            m_Items = new List<AutoReportItem>();
            m_DataPath = dataPath;
        }

       
        /// <summary>
        /// Does nothing when no handler is attached. From TimerCallBack, handlers run on a
        /// thread-pool thread while m_Lock is held, so a handler that calls Stop would wait on the
        /// callback it is running in.
        /// </summary>
        protected virtual void RaiseReportException(ReportException exception)
        {
            if (ReportException != null)
            {
                ReportException(this, new ReportExceptionEventArgs(exception));
            }
        }
        


        public IList<AutoReportItem> Items
        {
            get
            {
                return m_Items;
            }
            set
            {
                lock (m_Items)
                {
                    m_Items = value;
                }
            }
        }


        /// <summary>
        /// A second call while running keeps the existing timer. A due time of 0 fires the first
        /// tick at once, then every 60,000 ms.
        /// </summary>
        public void Start()
        {
            lock (m_Lock)
            {
                if (m_Timer == null)
                {
                    m_Timer = new Timer(new TimerCallback(TimerCallBack), null, 0, 1000 * 60);
                }
            }
        }

        public void Stop()
        {
            // Clearing m_Timer under the lock makes IsStarted false at once and lets a later Start
            // build a fresh timer; if nothing was started, Stop returns immediately.
            Timer timer;
            lock (m_Lock)
            {
                timer = m_Timer;
                m_Timer = null;
            }
            // The callback takes the lock too: wait for it outside of the lock
            if (timer != null)
            {
                WaitHandle handle = new AutoResetEvent(false);
                // Dispose(WaitHandle) signals the handle once pending callbacks have finished, so
                // Stop returns only after no tick is still running.
                timer.Dispose(handle);
                handle.WaitOne();
            }
        }


        public bool IsStarted
        {
            get
            {
                bool ret;

                lock (m_Lock)
                {
                    ret = m_Timer != null;
                }

                return ret;
            }
        }


        /// <summary>
        /// Ticks that outlast the one-minute period can overlap, and the lock makes them run one
        /// after another. A failing item is reported, the loop moves on to the next item, and the
        /// failed item still counts as work done.
        /// </summary>
        private void TimerCallBack(object o)
        {
            bool somethingToDo = false;

            lock (m_Lock)
            {
                foreach (AutoReportItem item in m_Items)
                {
                    if (item.IsReady() == true)
                    {
                        try
                        {
                            item.Invoke(m_ReportManager);

                        }
                        catch (ReportException ex)
                        {
                            RaiseReportException(ex);
                        }
                        catch (Exception ex)
                        {
                            RaiseReportException(new ReportException(ex.Message, ex));
                        }

                        somethingToDo = true;
                    }
                }
            }

            // Runs after the lock is released and only when some item was invoked, so idle ticks
            // do not rewrite the file; Save takes the lock itself.
            if (somethingToDo == true)
            {
                try
                {
                    Save();
                }
                catch (Exception ex)
                {
                    RaiseReportException(new ReportException(ex.Message, ex));
                }
            }
        }

        #region load/save
        /// <summary>
        /// Replaces the list with the file's contents, and a missing file leaves the list empty.
        /// Each AutoReportItem element starts a new item, and later field elements fill the most
        /// recent item. Other names, such as the Parameters wrapper, are passed over while the
        /// reader walks into their children.
        /// </summary>
        public void Load()
        {
            lock (m_Lock)
            {
                m_Items.Clear();
                try
                {
                    using (XmlReader reader = XmlReader.Create(m_DataPath + AutoReportManagerConfigFile))
                    {
                        AutoReportItem item = null;
                        // Positions on the root element, which is AutoReportItems when written by
                        // Save; Read then visits its descendants in document order.
                        reader.MoveToContent();
                        while (reader.Read() == true)
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.Name.Equals("AutoReportItem") == true)
                                {
                                    item = new AutoReportItem();
                                    m_Items.Add(item);

                                }
                                else if (reader.Name.Equals("Directory") == true)
                                {
                                    item.Directory = reader.ReadElementContentAsString();
                                }
                                else if (reader.Name.Equals("ReportName") == true)
                                {
                                    item.ReportName = reader.ReadElementContentAsString();
                                }
                                else if (reader.Name.Equals("DayOfWeek") == true)
                                {
                                    // Parses the enum name that Save writes, e.g. "Monday".
                                    item.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), reader.ReadElementContentAsString());
                                }
                                else if (reader.Name.Equals("Time") == true)
                                {
                                    item.Time = TimeSpan.Parse(reader.ReadElementContentAsString());
                                }
                                else if (reader.Name.Equals("OutputDirectory") == true)
                                {
                                    item.OutputDirectory = reader.ReadElementContentAsString();
                                }
                                else if (reader.Name.Equals("LastInvokeTime") == true)
                                {
                                    // Uses the same en-CA culture as Save so the text round-trips
                                    // whatever the machine's current culture is.
                                    item.LastInvokeTime = DateTime.Parse(reader.ReadElementContentAsString(),new CultureInfo("en-CA",true));
                                }
                                else if (reader.Name.Equals("Parameter") == true)
                                {
                                    // The attribute is read first because
                                    // ReadElementContentAsString moves the reader past the
                                    // element.
                                    string name = reader.GetAttribute("name");
                                    string val = reader.ReadElementContentAsString();
                                    item.Parameters.Add(name, val);
                                }
                            }
                        }

                    }
                }
                catch (FileNotFoundException)
                {
                }
            }
        }

        /// <summary>
        /// Overwrites the file with the current list. Each item gets its scheduling fields plus a
        /// Parameters element holding one Parameter per entry, named by its name attribute.
        /// </summary>
        public void Save()
        {
            lock (m_Lock)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = ("   ");
                using (XmlWriter writer = XmlWriter.Create(m_DataPath + AutoReportManagerConfigFile, settings))
                {
                    writer.WriteStartElement("AutoReportItems");
                    foreach (AutoReportItem item in m_Items)
                    {
                        writer.WriteStartElement("AutoReportItem");

                        writer.WriteElementString("Directory", item.Directory);
                        writer.WriteElementString("ReportName", item.ReportName);
                        writer.WriteElementString("DayOfWeek",item.DayOfWeek.ToString());
                        // Text such as "07:30:00" is read back by TimeSpan.Parse in Load.
                        writer.WriteElementString("Time", item.Time.ToString());
                        writer.WriteElementString("OutputDirectory", item.OutputDirectory);
                        writer.WriteElementString("LastInvokeTime", item.LastInvokeTime.ToString(new CultureInfo("en-CA",true)));

                        writer.WriteStartElement("Parameters");
                        foreach (KeyValuePair<string, string> kvp in item.Parameters)
                        {
                            writer.WriteStartElement("Parameter");
                            writer.WriteAttributeString("name", kvp.Key);
                            writer.WriteString(kvp.Value);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();

                    writer.Flush();

                }
            }
        }

        #endregion

    }
}
