/*
 * Records property insert, re-insert, update and delete events without making callers wait on the
 * database. Each audit call puts a time-stamped DataChangeMessage on a shared queue, and one
 * worker thread drains the queue and writes each message through the AuditPropertyChange stored
 * procedure. The private constructor starts the worker, but nothing is queued until Start has
 * turned auditing on. Start also supplies the connection string that the worker needs. The queue
 * is guarded by locking on itself, and an AutoResetEvent wakes the worker when there is work or
 * when Shutdown is requested.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using DataLoader.Common.DAL;
using Telderix.Applications.Common;

namespace DataLoader.Common.BLL
{
    public class DataChangeAuditor
    {
        #region singleton
        /// <summary>
        /// The lock object is the Type object of the class itself, which is shared by every caller
        /// of Singleton.
        /// </summary>
        private static readonly object TheLock = typeof(DataChangeAuditor);
        private static DataChangeAuditor theOneAndOnlyDataChangeAuditor;

        /// <summary>
        /// Building the instance starts the worker thread at once, so the thread is running before
        /// Start has set a connection string or turned auditing on.
        /// </summary>
        private DataChangeAuditor()
        {
            CreateMessageProcessingThread();
        }

        public static DataChangeAuditor Singleton
        {
            get
            {
                // This uses double-checked locking. The outer check skips the lock once the
                // instance exists, and the inner check stops two threads that both saw null from
                // each creating an instance and a worker thread.
                if (theOneAndOnlyDataChangeAuditor == null)
                {
                    lock(TheLock)
                    {
                        if (theOneAndOnlyDataChangeAuditor == null)
                        {
                            theOneAndOnlyDataChangeAuditor = new DataChangeAuditor();
                        }
                    }
                }
                return theOneAndOnlyDataChangeAuditor;
            }
        }
        #endregion
        #region Threading
        private Thread worker;
        /// <summary>
        /// Callers and the worker share this queue, and every Enqueue and Dequeue is done while
        /// holding a lock on it.
        /// </summary>
        private readonly Queue<DataChangeMessage> MessageQueue = new Queue<DataChangeMessage>();
        /// <summary>
        /// An auto-reset event releases one WaitOne per Set and then resets. Several Sets made
        /// before the worker waits add up to a single wake-up, which is why the worker empties the
        /// whole queue on each wake.
        /// </summary>
        private readonly AutoResetEvent workToDoEvent = new AutoResetEvent(false);
        private bool active;
        private bool shutdown;

        public bool Active
        {
            get { return active; }
        }

        public string ConnectionString { get; set; }

        private void CreateMessageProcessingThread()
        {
            // IsBackground is left at its default of false, so this thread keeps the process alive
            // until ProcessQueue returns after Shutdown.
            worker = new Thread(ProcessQueue)
            {
                Name = "DataChangeAuditor Worker"
            };
            worker.Start();
        }

        public void Shutdown()
        {
            shutdown = true;
            // Setting the event after the flag wakes a worker that is blocked in WaitOne so that
            // it sees shutdown; without it the worker would wait until the next audit call.
            workToDoEvent.Set();
        }
        #endregion

        /// <summary>
        /// Only stores the two values, so calling it again can change the connection or switch
        /// auditing on or off while the worker keeps running.
        /// </summary>
        public void Start( string connectionString, bool activeAuditing)
        {
            active = activeAuditing;
            ConnectionString = connectionString;
        }

        public void AuditDelete(int propId, int dbType)
        {
            // A delete carries no status or prices. These nulls travel through the message and are
            // passed to ToDBValue when the message is written.
            AuditChange(propId, dbType, null, DataChangeType.Delete, null, null, null, null, null);
        }

        public void AuditInsert(int propId, int dbType, int status, int price, int? pricepcm, int? pricequarterly,
            int? priceperannum, int? pricePeriod, bool reinsert)
        {
            // For example, reinsert true records DataChangeType.ReInsert, and false records
            // DataChangeType.Insert.
            AuditChange(propId, dbType, status, reinsert ? DataChangeType.ReInsert : DataChangeType.Insert, price,
                pricepcm, pricequarterly, priceperannum, pricePeriod);
        }

        public void AuditUpdate(int propId, int dbType, int status, int price, int? pricepcm, int? pricequarterly,
            int? priceperannum, int? pricePeriod)
        {
            AuditChange(propId, dbType, status, DataChangeType.Update, price, pricepcm, pricequarterly, priceperannum,
                pricePeriod);
        }

        private void AuditChange(int propId, int dbType, int? status, DataChangeType change, int? price, int? pricepcm, int? pricequarterly, int? priceperannum, int? pricePeriod)
        {
            // When auditing is inactive, the message is dropped and the event is not set.
            if (active)
            {
                lock (MessageQueue)
                {
                    // The timestamp is taken when the change is reported, not when the worker
                    // writes it, so any delay in the queue does not shift @auditdate.
                    MessageQueue.Enqueue(new DataChangeMessage(DateTime.Now, propId, dbType, status, change, price,pricepcm,pricequarterly,priceperannum,pricePeriod));
                }
                workToDoEvent.Set();
            }
        }

        private void ProcessQueue()
        {
            // The shutdown flag is only checked after a wake-up and a full drain of the queue, so
            // messages already queued are still written first.
            while (!shutdown)
            {
                workToDoEvent.WaitOne();
                while (MessageQueue.Count > 0)
                {
                    // Each message has its own try block, so one failure is logged and the loop
                    // goes on to the next message.
                    try
                    {
                        DataChangeMessage data;
                        lock (MessageQueue)
                        {
                            data = MessageQueue.Dequeue();
                        }
                        WriteToStaging(data);
                    }
                    catch (Exception ex)
                    {
                        TraceIt.Singleton.LogError("Unable to write to Xml Log, {0}", ex);
                    }
                }
            }
        }

        private void WriteToStaging(DataChangeMessage message)
        {
            var propertyChangeAuditId = 0;

            // When the connection string is empty, the message has already left the queue and is
            // lost; only an error is logged.
            if (string.IsNullOrEmpty(ConnectionString))
            {
                TraceIt.Singleton.LogError("ConnectionString not set on DataChangeAudior");
                return;
            }

            var rm = new RetryManager();
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (var connection = new SqlConnection(ConnectionString))
                    {
                        connection.Open();
                        // The timer starts after Open, so the logged time covers the stored
                        // procedure call but not the connection time.
                        var stopWatch = new IntervalTimer();

                        using (var cmd = new SqlCommand("[dbo].[AuditPropertyChange]", connection))
                        {
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@PropId", message.PropId);
                            cmd.Parameters.AddWithValue("@DBtype", message.Dbtype);
                            cmd.Parameters.AddWithValue("@Status", message.Status.ToDBValue());
                            cmd.Parameters.AddWithValue("@changetype", message.ChangeType);
                            cmd.Parameters.AddWithValue("@price", message.Price.ToDBValue());
                            cmd.Parameters.AddWithValue("@pricepcm", message.PricePCM.ToDBValue());
                            cmd.Parameters.AddWithValue("@pricequarterly", message.PriceQuarterly.ToDBValue());
                            cmd.Parameters.AddWithValue("@priceperannum", message.PricePerAnnum.ToDBValue());
                            cmd.Parameters.AddWithValue("@priceperiod", message.PricePeriod.ToDBValue());
                            cmd.Parameters.AddWithValue("@auditdate", message.Timestamp);

                            // The first column of the first row returned by the procedure is cast
                            // to int and logged as the new audit row id.
                            propertyChangeAuditId = (int)cmd.ExecuteScalar();

                            stopWatch.Stop();
                            TraceIt.Singleton.LogInfo("It took {0} to insert StagingPropertyChangeAudit id: {1}, propid: {2}.", stopWatch, propertyChangeAuditId, message.PropId);
                        }
                    }
                }
                catch (SqlException sqlEx)
                {
                    TraceIt.Singleton.LogError("SQL problem inserting Propid {0} into StagingPropertyChangeAudit ", message.PropId);
                    // SQL errors go to Util.HandleSqlException together with rm, while other
                    // exceptions below are only logged; the RetryManager then decides whether the
                    // loop tries again.
                    Util.HandleSqlException(rm, sqlEx);
                }
                catch (Exception humbug)
                {
                    TraceIt.Singleton.LogError("SQL problem inserting Propid {0} into StagingPropertyChangeAudit ", message.PropId);
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", humbug);
                }
            }
        }
    }

    /// <summary>
    /// This value type carries one audit event from the caller to the worker. The nullable fields
    /// become database values through ToDBValue.
    /// </summary>
    public struct DataChangeMessage
    {
        public int PropId;
        public int Dbtype;
        public int? Status;
        public int? Price;
        public int? PricePCM;
        public int? PriceQuarterly;
        public int? PricePerAnnum;
        public int? PricePeriod;
        public DateTime Timestamp;
        public DataChangeType ChangeType;

        /// <summary>
        /// The parameter order is not the field order: timestamp comes first, and change comes
        /// between status and price.
        /// </summary>
        public DataChangeMessage(DateTime timestamp, int propId, int dbtype, int? status,DataChangeType change, int? price, int? pricepcm, int? pricequarterly, int? priceperannum, int? pricePeriod)
        {
            PropId = propId;
            Dbtype = dbtype;
            Timestamp = timestamp;
            Status = status;
            ChangeType = change;
            Price = price;
            this.PricePCM = pricepcm;
            this.PriceQuarterly = pricequarterly;
            this.PricePerAnnum = priceperannum;
            this.PricePeriod = pricePeriod;
        }
    }
}
