/*
 * Queries a list of daytime servers in parallel and reports each result through the TimeFetched
 * event. Init creates one BackgroundWorker per server and starts them all. Each worker opens TCP
 * port 13, parses the reply into a ServerDateTime and passes it to RunWorkerCompleted, which
 * stores it in Response and raises the event under a lock. The first reply with a real time sets
 * the shared cancelled flag and cancels the other workers.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.ComponentModel;
using System.Configuration;

namespace AutoClockSetter
{
    public class AtomicTimeFetcher
    {
        public delegate void ChangedHandler(object sender, EventArgs e);
        public event ChangedHandler TimeFetched;
        protected virtual void OnTimeFetched()
        {
            // Copy to a temporary variable to be thread-safe.
            ChangedHandler changedHandler = TimeFetched;
            if (changedHandler != null)
                changedHandler(this, new EventArgs());

        }

        /// <summary>
        /// Number of workers Init creates; the constructor keeps it equal to the length of servers,
        /// which Init indexes from 0 to max - 1.
        /// </summary>
        private int max = 10;
        /// <summary>
        /// Set once a usable time arrives or CancelAll runs. DoWork, RunWorkerCompleted and
        /// RunThread all check it, so nothing more is reported until Init or RunThread clears it.
        /// </summary>
        public bool cancelled = false;
        public BackgroundWorker[] thread;
        private ServerDateTime response;
        private Random rnd;
        private string[] servers;

        /// <summary>
        /// Starts a fresh round: clears cancelled, replaces the worker array with max new workers
        /// and starts one per server. RunThread takes the first idle worker rather than worker i,
        /// so a worker that has already finished may take the next server.
        /// </summary>
        public void Init()
        {
            cancelled = false;
            thread = new BackgroundWorker[max];
            for (int i = 0; i < max; i++)
            {
                thread[i] = new BackgroundWorker();
                thread[i].WorkerSupportsCancellation = true;
                thread[i].DoWork += DoWork;
                thread[i].RunWorkerCompleted += RunWorkerCompleted;

                RunThread(servers[i]);
            }
        }

        public ServerDateTime Response
        {
            get
            {
                return response;
            }
        }

        private static ServerDateTime GetNISTDate(string server)
        {
            DateTime nistDateTime = DateTime.MinValue;
            string str = string.Empty;
            string urlFlag = string.Empty;

            try
            {
                // Port 13 is the daytime protocol: the server sends one line and closes the
                // connection, so ReadToEnd returns once the whole reply has arrived.
                using (StreamReader reader = new StreamReader(new TcpClient(server, 13).GetStream()))
                {
                    str = reader.ReadToEnd();
                }

                if (!string.IsNullOrEmpty(str))
                {
                    string[] arrDateTime = str.Split(' ');

                    if (arrDateTime.Length >= 6)
                    {
                        // After splitting on spaces, index 1 is the date, 2 the time and 5 a
                        // health flag. Only "0" is accepted; any other value leaves the MinValue
                        // result.
                        string status = arrDateTime[5];

                        if (status == "0")
                        {
                            string[] arrDate = arrDateTime[1].Split('-');
                            string[] arrTime = arrDateTime[2].Split(':');

                            // The year field has two digits, so 2000 is added.
                            int year = Convert.ToInt32(arrDate[0]) + 2000;
                            int month = Convert.ToInt32(arrDate[1]);
                            int day = Convert.ToInt32(arrDate[2]);

                            int hour = Convert.ToInt32(arrTime[0]);
                            int minute = Convert.ToInt32(arrTime[1]);
                            int second = Convert.ToInt32(arrTime[2]);

                            nistDateTime = new DateTime(year, month, day, hour, minute, second);
                            urlFlag = server;
                        }
                    }

                }

            }
            catch { }

            // Any failure, from connecting through parsing, ends here with an empty server name
            // and DateTime.MinValue, which callers treat as no result.
            return new ServerDateTime(urlFlag, nistDateTime);
        }

        private void DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if (worker.CancellationPending || cancelled)
            {
                e.Cancel = true;
                return;
            }

            string url = e.Argument.ToString();
            e.Result = GetNISTDate(url);
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //workers may complete at once on pool threads: one at a time, so each handler reads its own response
            lock (this)
            {
                // Drops cancelled workers and any result that arrives after a usable time was
                // handled, without raising the event.
                if (e.Cancelled || cancelled)
                    return;

                //set the result
                response = (ServerDateTime)e.Result;

                //send a response back
                OnTimeFetched();

                // The event is raised for failed replies as well; only a real time stops the other
                // queries.
                if (response.dateTime != DateTime.MinValue)
                {
                    CancelAll();
                }
            }
        }

        public void RunThread(string url)
        {
            cancelled = false;

            // Null when every worker is busy, in which case this url is skipped.
            BackgroundWorker thread = GetNextThread();

            try
            {
                if (thread != null && !thread.CancellationPending && !cancelled)
                    thread.RunWorkerAsync(url);
            }
            catch { }
        }

        private BackgroundWorker GetNextThread()
        {
            foreach (BackgroundWorker t in thread)
            {
                if (!t.IsBusy)
                    return t;
            }

            return null;
        }

        public void CancelAll()
        {
            cancelled = true;

            if (thread == null)
                return;

            for (int i = 0; i < max; i++)
            {
                if (!thread[i].CancellationPending)
                {
                    thread[i].CancelAsync();
                }
            }
        }

        public AtomicTimeFetcher()
        {
            rnd = new Random(DateTime.Now.Millisecond);
            servers = new string[] { "nist1-ny.ustiming.org", 
                 "nist1-nj.ustiming.org", "nist1-pa.ustiming.org",  "time-a.nist.gov", 
                "time-b.nist.gov",  "nist1.aol-va.symmetricom.com", 
                 "nist1-chi.ustiming.org", "nist.expertsmi.com", 
                 "nist1.columbiacountyga.gov", "nist.netservicesgroup.com" };

            //the setting "servers" (comma-separated) replaces the built-in list
            string setting = ConfigurationManager.AppSettings["servers"];
            if (!string.IsNullOrEmpty(setting))
            {
                servers = setting.Split(',');
                max = servers.Length;
            }
        }      

    }
}
