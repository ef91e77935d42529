/*
 * Maps short queue names to full queue paths under a configured root and the storage scope, then
 * creates or opens the native queue and wraps it for callers. Every public operation and the
 * dead-letter path go through getQueueReference, which checks existence, creates a transactional
 * queue if it is absent, and sets a label only when the root is local. The root is read from the
 * QueueStorage setting each time it is needed. A root written with Direct=OS: switches existence
 * checks to listing that machine's private queues. All native calls run through one retry policy
 * whose transient test is supplied by this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text.RegularExpressions;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Storage
{
    public sealed class MsmqProvider : IQueueProvider, IDisposable
    {
        /// <summary>
        /// Goes through getQueueReference like any other name, so it is scoped too: with scope
        /// "orders" and the default root it becomes .\Private$\orders-deadletter.
        /// </summary>
        private const string _deadLetterQueuePath = "deadletter";
        private readonly string _storageScope;
        private readonly Brabefen.Cloud.Core.Server.Interfaces.ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;
        private readonly IConfigurationManager _config;

        /// <summary>
        /// Builds root\scope-name, e.g. root .\Private$, scope "orders", name "jobs" gives
        /// Path.Combine(".\Private$", "orders") + "-jobs" = .\Private$\orders-jobs. A name that
        /// already starts with the root text comes back unchanged, so a full name can be passed in
        /// again.
        /// </summary>
        internal string getQueueFullName(string queueName)
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");
            string queueStorageSettingOrDefault = GetQueueStorageSettingOrDefault();

            if (queueName.StartsWith(queueStorageSettingOrDefault)) //already a fullpath
                return queueName;

            return Path.Combine(queueStorageSettingOrDefault, _storageScope) + "-" + queueName;
        }

        /// <summary>
        /// Read from configuration on every call rather than kept in a field; a missing or empty
        /// QueueStorage setting falls back to the local private queue root.
        /// </summary>
        internal string GetQueueStorageSettingOrDefault()
        {
            string queueStorage = _config.GetSetting("QueueStorage");
            if (string.IsNullOrEmpty(queueStorage))
                queueStorage = ".\\Private$";

            return queueStorage;
        }

        /// <summary>
        /// Decided entirely from the configured root: a root that names a machine through
        /// Direct=OS: counts as remote, any other root as local.
        /// </summary>
        internal bool isQueueRemote(string queueName)
        {
            return MachineFromQueueRoot(GetQueueStorageSettingOrDefault()) != null;
        }

        /// <summary>
        /// Expects a short name, because the remote branch matches it after the scope prefix. Both
        /// branches run under the retry policy.
        /// </summary>
        internal bool queueExists(string queueName)
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");

            var rootPath = GetQueueStorageSettingOrDefault();

            var remoteMachineName = MachineFromQueueRoot(rootPath);
            if (remoteMachineName != null)
            {
                _logger.TraceInfo("Enumerating private queues at machine name:" + remoteMachineName);

                // MessageQueue.Exists does not work for remote private queues, so the remote
                // machine's private queues are listed and any whose format name ends in scope-name
                // counts as a match.
                return _retry.Execute(() => MessageQueue.GetPrivateQueuesByMachine(remoteMachineName)
                                        .Where(q => q.FormatName.EndsWith(_storageScope + "-" + queueName))
                                        .Count() > 0);
            }

            return _retry.Execute(() => MessageQueue.Exists(getQueueFullName(queueName)));
        }

        /// <summary>
        /// Inverse of getQueueFullName: drops everything up to and including the last "scope-"
        /// token. With scope "orders", ".\Private$\orders-jobs" gives "jobs", "jobs" comes back as
        /// is, and null or empty gives null.
        /// </summary>
        internal string getQueueShortName(string queueName)
        {
            if (string.IsNullOrEmpty(queueName))
                return null;

            string queueTokenPrefix = _storageScope + "-";
            if (!queueName.Contains(queueTokenPrefix))
                return queueName;

            return queueName.Substring(queueName.LastIndexOf(queueTokenPrefix) + queueTokenPrefix.Length);
        }

        /// <summary>
        /// Captures the text after Direct=OS: up to the next backslash, ignoring case; e.g.
        /// "FormatName:DIRECT=OS:srv01\private$" gives "srv01". A root without that marker gives
        /// null, which callers read as local.
        /// </summary>
        internal static string MachineFromQueueRoot(string rootPath)
        {
            var re = new Regex(@".*Direct=OS:([^\\]*).*", RegexOptions.IgnoreCase);

            Match m = re.Match(rootPath);
            if (m.Success)
            {
                return m.Groups[1].Captures[0].Value;
            }

            return null;
        }

        /// <summary>
        /// Existence is tested with the short name, as queueExists expects, while creating and
        /// opening use the full path. New queues are always created transactional.
        /// lastCompletedOperation records the last step reached, so the wrapped exception names
        /// where it failed; the wrapper is logged and thrown with the original as its inner
        /// exception.
        /// </summary>
        internal MessageQueue getQueueReference(string queueName)
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");

            var fullQueueName = "n/a";
            var lastCompletedOperation = "begin";

            try
            {
                fullQueueName = getQueueFullName(queueName);

                var shortQueueName = getQueueShortName(queueName);
                lastCompletedOperation = "getQueueFullName";

                MessageQueue q;
                if (!queueExists(shortQueueName))
                {
                    lastCompletedOperation = "queueExists(false)";

                    q = _retry.Execute(() => MessageQueue.Create(fullQueueName, transactional: true));
                    lastCompletedOperation = "MessageQueue.Create";
                }
                else
                {
                    lastCompletedOperation = "queueExists(true)";

                    q = _retry.Execute(() => new MessageQueue(fullQueueName));
                    lastCompletedOperation = "MessageQueue ctor";
                }

                if (!isQueueRemote(queueName))
                {
                    lastCompletedOperation = "isQueueRemote";

                    q.Label = queueName;
                    lastCompletedOperation = "q.Label";
                }

                return q;
            }
            catch (Exception ex)
            {
                var newEx = new Exception(
                        String.Format("Failed to get queue with name: {0}, fullName: {1}, lastCompletedOperation:{2}",
                            queueName, fullQueueName, lastCompletedOperation), ex);
                _logger.TraceError(newEx);
                throw newEx;
            }
        }

        /// <summary>
        /// The whole open-and-send is retried as one unit, and getQueueReference retries its own
        /// steps inside it. A single-message transaction is used because getQueueReference creates
        /// queues as transactional.
        /// </summary>
        internal void MoveToDeadLetter(Message msg)
        {
            _retry.Execute(() =>
            {
                using (var deadLetter = this.getQueueReference(_deadLetterQueuePath))
                    deadLetter.Send(msg, MessageQueueTransactionType.Single);
            });
        }

        #region Public
        /// <summary>
        /// The transient handler is attached to the retry policy before any queue call, since every
        /// native operation runs through _retry. storageScope becomes the prefix of every queue
        /// name this provider builds.
        /// </summary>
        public MsmqProvider(string storageScope, Brabefen.Cloud.Core.Server.Interfaces.ICoreServiceFactory factory)
        {
            Guard.ArgumentNotNull(factory, "factory");
            _factory = factory;
            _retry = _factory.GetRetryPolicy("MsmqProvider");
            _retry.OnIsTransient += OnIsTransientRetryHandler;

            _logger = factory.GetTraceManager()["QueueStorageComponent"];
            _config = _factory.GetConfigurationManager();

            _storageScope = storageScope;
        }

        private Brabefen.Cloud.Core.Server.Interfaces.IRetryPolicy _retry;

        /// <summary>
        /// ServiceNotAvailable and StaleHandle are retried; MessageAlreadyReceived and IOTimeout
        /// are not. Any other error falls back to the raw ErrorCode, where only the listed values
        /// are retried. A null exception gives false.
        /// </summary>
        public static bool IsMessageQueueExceptionTransient(MessageQueueException mex)
        {
            if (mex != null)
            {
                if (mex.MessageQueueErrorCode == MessageQueueErrorCode.ServiceNotAvailable ||
                    mex.MessageQueueErrorCode == MessageQueueErrorCode.StaleHandle)
                {
                    return true;
                }
                else if (mex.MessageQueueErrorCode == MessageQueueErrorCode.MessageAlreadyReceived ||
                            mex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                    return false;
                }
                else
                {
                    switch (mex.ErrorCode)
                    {
                        case -2147467259://Queue open failed.
                        case -2147024890://File not found
                        case -2147023143://The remote procedure call failed and did not execute
                        case -2147023170://The remote procedure call failed
                            return true;
                        default:
                            return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets e.Result only for MessageQueueException; for any other exception type the retry
        /// policy keeps whatever result it already had.
        /// </summary>
        private void OnIsTransientRetryHandler(object sender, OnIsTransientEventArgs e)
        {
            var mex = e.Exception as MessageQueueException;
            if (mex != null)
            {
                e.Result = IsMessageQueueExceptionTransient(mex);
            }
        }

        public string StorageScope
        {
            get { return _storageScope; }
        }

        /// <summary>
        /// Opens the queue, creating it if needed, and wraps it together with the scope, the
        /// factory and this provider. Errors are logged and rethrown, and TraceOut runs in finally
        /// with the queue or null.
        /// </summary>
        public IQueue<T> CreateQueue<T>(string queueName) where T : class
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");
            var perfSessionId = _logger.TraceIn(queueName);
            IQueue<T> queue = null;

            try
            {
                MessageQueue nativeQueue = getQueueReference(queueName); // full path       
                queue = new Msmq<T>(_storageScope, nativeQueue, _factory, this);

                return queue;
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
            finally
            {
                this._logger.TraceOut(perfSessionId, queue);
            }
        }

        /// <summary>
        /// Unlike CreateQueue, this returns null for a queue that does not exist instead of
        /// creating it. The existence check expects a short name.
        /// </summary>
        public IQueue<T> GetQueue<T>(string queueName) where T : class
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");
            var perfSessionId = _logger.TraceIn(queueName);
            IQueue<T> queue = null;

            try
            {
                //short path
                if (queueExists(queueName))
                {
                    MessageQueue nativeQueue = getQueueReference(queueName); // full path                
                    queue = new Msmq<T>(_storageScope, nativeQueue, _factory, this);
                }

                return queue;
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
            finally
            {
                this._logger.TraceOut(perfSessionId, queue);
            }
        }

        /// <summary>
        /// Goes through getQueueReference, so a queue that is absent is first created and then
        /// deleted through an untyped wrapper rather than causing an error.
        /// </summary>
        public void DeleteQueue(string queueName)
        {
            Guard.ArgumentNotNullOrEmptyString(queueName, "queueName");
            var perfSessionId = _logger.TraceIn(queueName);

            try
            {
                MessageQueue nativeQueue = getQueueReference(queueName); // full path                
                IQueue<object> queue = new Msmq<object>(_storageScope, nativeQueue, _factory, this);
                queue.DeleteQueue();
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
            finally
            {
                this._logger.TraceOut(perfSessionId);
            }
        }
        #endregion //Public

        #region IDisposable
        /// <summary>
        /// Set once by Dispose or by the finalizer; after that, DisposedCheck throws
        /// ObjectDisposedException.
        /// </summary>
        private bool disposed = false;

        private void DisposedCheck()
        {
            if (disposed)
                throw new ObjectDisposedException(typeof(MsmqProvider).FullName); // get myself
        }
        ~MsmqProvider()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion //IDisposable

    }
}
