namespace Brabefen.Cloud.Core.Server.Storage
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Messaging;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Transactions;
    using System.Xml;
    using System.Xml.Linq;
    using Brabefen.Cloud.Core.Server.Constants;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Core.Server.Models.Mappers;
    using MSMQ;

    /// <summary>
    /// MSMQ persistence implementation  
    /// </summary>
    /// <seealso cref="Brabefen.Cloud.Core.Server.Interfaces.IQueue{T}" />
    public sealed class Msmq<T> : Brabefen.Cloud.Core.Server.Interfaces.IQueue<T>, IDisposable where T : class
    {
        #region private member declarations

        private Interfaces.IRetryPolicy _retry;

        /// <summary>
        /// The message queue
        /// </summary>
        MessageQueue _queue;

        /// <summary>
        /// The name of the queue wrapped by this storage component
        /// </summary>
        string _queueName;

        /// <summary>
        /// The data serializer used to store the queued messages.
        /// </summary>
        readonly IMapper<T, Stream> _dataSerializer;

        /// <summary>
        /// The data deserializer.
        /// </summary>
        readonly IMapper<Stream, T> _dataDeserializer;

        /// <summary>
        /// The overflow storage provider
        /// </summary>
        readonly IFileStorageProvider _overflowStorage;

        /// <summary>
        /// Used to track inflight messages
        /// </summary>
        readonly ConcurrentDictionary<object, InflightMessageInfo> _inflightMessages;

        /// <summary>
        /// The provider
        /// </summary>
        MsmqProvider _provider;

        /// <summary>
        /// Representing whether the pipeline worker has been disposed
        /// </summary>
        bool _disposed;

        /// <summary>
        /// The service factory
        /// </summary>
        readonly Interfaces.ICoreServiceFactory _factory;

        /// <summary>
        /// The config
        /// </summary>
        readonly IConfigurationManager _config;

        /// <summary>
        /// The logger
        /// </summary>
        readonly ITraceEventProvider _logger;

        /// <summary>
        /// Constant representing initial capacity of in flight message queue 
        /// </summary>
        private const int InflightMessageQueueInitialCapacity = 100;

        #endregion private member declarations

        #region constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="queue">The queue.</param>
        /// <param name="factory">The factory.</param>
        internal Msmq(String storageScope, MessageQueue queue, Interfaces.ICoreServiceFactory factory, MsmqProvider provider)
        {
            Guard.ArgumentNotNull(storageScope, "storageScope");
            Guard.ArgumentNotNull(queue, "queue");
            Guard.ArgumentNotNull(factory, "factory");
            Guard.ArgumentNotNull(provider, "provider");

            this._queue = queue;
            this._factory = factory;
            this._config = factory.GetConfigurationManager();

            this._logger = factory.GetTraceManager()["QueueStorageComponent"];

            this._retry = this._factory.GetRetryPolicy("Msmq");
            this._retry.OnIsTransient += this.OnIsTransientRetryHandler;
            this._retry.OnBeforeRetry += OnBeforeRetryHandler;

            MessagePropertyFilter filter = new MessagePropertyFilter();
            filter.ClearAll();
            filter.Body = true;
            filter.Priority = true;
            filter.AppSpecific = true;
            this._queue.MessageReadPropertyFilter = filter;

            this._provider = provider;
            this._queueName = queue.Path;

            this._factory = factory;
            this._config = factory.GetConfigurationManager();

            this._dataSerializer = new ToStream<T>();
            this._dataDeserializer = new FromStream<T>(() => { return (T)factory.Resolve<T>(); });
            this._overflowStorage = this._factory.GetFileStorageProvider(storageScope);
            this._inflightMessages = new ConcurrentDictionary<object, InflightMessageInfo>(Environment.ProcessorCount * 4,
                InflightMessageQueueInitialCapacity);
        }

        #endregion constructors

        #region events

        /// <summary>
        /// An event generated as a result of moving a poison message to the Dead Letter Queue
        /// </summary>
        public event EventHandler<T> OnSentToDeadLetterQueue;
        #endregion events

        #region public member implementation

        /// <summary>
        /// Puts the specified message on the queue for processing.
        /// </summary>
        /// <param name="message">The message</param>
        public void Put(T message)
        {
            Put<T>(message);
        }


        /// <summary>
        /// Generic method for putting into the queue (used by the put method above, as well as the recursive call to put
        /// large stream content in the blob storage.
        /// </summary>
        /// <param name="message"></param>
        private void Put<U>(U message)
        {
            Guard.ArgumentNotNull(message, "message");

            Guid id = this._logger.TraceIn(this._queueName, message);

            try
            {
                // Serialize message object to stream
                var serializer = new ToStream<U>();

                // Create queue message
                Message queueMessage = null;

                _logger.TraceInfo("Msmq.Put Begin serializing message...");

                // Perform serialization.
                using (MemoryStream memoryStream = (MemoryStream)serializer.MapFrom(message))
                {
                    _logger.TraceInfo("Msmq.Put Done serializing message...");

                    // Move to the start of the stream.
                    memoryStream.Seek(0, SeekOrigin.Begin);

                    // Yay the queue message is small enough to be put into the queue.  Great!
                    long streamLength = memoryStream.Length;
                    if (Msmq<T>.IsAllowedQueueMessageSize(streamLength))
                    {
                        _logger.TraceInfo("Msmq.Put IsAllowedQueueMessageSize...");
                        queueMessage = new Message(memoryStream.ToArray());
                    }
                    else
                    {
                        _logger.TraceInfo("Msmq.Put Not AllowedQueueMessageSize...");


                        // Generate large message wrapper.
                        _logger.TraceInfo("Msmq.Put Creating large message info wrapper...");
                        LargeQueueMessageInfo largeMessageContent = LargeQueueMessageInfo.Create(_provider.getQueueShortName(this._queueName));
                        _logger.TraceInfo("Msmq.Put Created large message info wrapper...");

                        // Save the large message stream to the blob storage.
                        _logger.TraceInfo("Msmq.Put Saving large message stream to blob storage...");
                        this._overflowStorage.SaveStream(largeMessageContent.FullPath, memoryStream);
                        _logger.TraceInfo("Msmq.Put Saved large message stream to blob storage...");

                        // Put the largeMessageContent object on the queue.
                        _logger.TraceInfo("Msmq.Put Calling Put recursively with  large message wrapper object....");
                        Put(largeMessageContent);
                    }
                }

                // Put the original message, or large message wrapper, onto the queue (non-null message only)
                if (queueMessage != null)
                {
                    _logger.TraceInfo("Msmq.Put queueMessage not null, begin put to the queue...");
                    Put(_queue, queueMessage);
                    _logger.TraceInfo("Msmq.Put queueMessage not null, done put to the queue...");
                }
                else
                {
                    _logger.TraceWarning("Msmq.Put queueMessage was null, skipped putting anything to the queue...");
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(id);
            }
        }
        /// <summary>
        /// Deletes the message from the queue
        /// </summary>
        /// <param name="message">The message.</param>
        public bool DeleteMessage(T message)
        {
            Guard.ArgumentNotNull(message, "message");

            Guid traceInstanceId = this._logger.TraceIn(this._queueName, message);
            int rslt = 0;
            try
            {
                InflightMessageInfo inflightMessage = null;
                if (_inflightMessages.TryRemove(message, out inflightMessage))
                {
                    try
                    {
                        if (inflightMessage.ReceiveTransaction != null)
                        {
                            inflightMessage.ReceiveTransaction.Commit();
                        }


                        if (inflightMessage.LargeMessageMetadata != null)
                        {
                            this._overflowStorage.DeleteFile(inflightMessage.LargeMessageMetadata.FullPath);
                        }

                        rslt = 1;
                    }
                    catch
                    {
                        if (!_inflightMessages.TryAdd(message, inflightMessage))
                        {
                            _inflightMessages.AddOrUpdate(message, inflightMessage, (key, oldValue) => { return inflightMessage; });
                        }

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId);
            }
            return rslt > 0;
        }

        /// <summary>
        /// Clears all messages in the queue.
        /// </summary>
        public void Clear()
        {
            Guid traceInstanceId = this._logger.TraceIn(this._queueName);
            try
            {
                if (this._provider.queueExists(this._queueName))
                {
                    MessageQueue queue = this._provider.getQueueReference(this._queueName);

                    _retry.Execute(() => { queue.Purge(); });
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId);
            }
        }

        /// <summary>
        /// Deletes the underlying queue.
        /// </summary>
        public void DeleteQueue()
        {
            Guid traceInstanceId = this._logger.TraceIn(this._queueName);
            try
            {
                string queueBlobStoragePath = Path.GetDirectoryName(LargeQueueMessageInfo.Create(_provider.getQueueShortName(this._queueName)).FullPath);
                if (this._overflowStorage.FolderExists(queueBlobStoragePath))
                {
                    this._overflowStorage.DeleteFolder(queueBlobStoragePath);
                }

                if (this._provider.queueExists(this._queueName))
                {
                    _retry.Execute(() =>
                    {
                        MessageQueue.Delete(this._provider.getQueueFullName(this._queueName));
                    });
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId);
            }
        }


        /// <summary>
        /// Retrieves the next message from the queue.
        /// </summary>
        /// <returns></returns>
        public T Get()
        {
            return Get(1).FirstOrDefault();
        }

        /// <summary>
        /// Retrieves the next messages from the queue.
        /// </summary>
        /// <returns>An IEnumerable</returns>
        public IEnumerable<T> Get(int count)
        {
            return Get(count, Brabefen.Cloud.Core.Server.Constants.QueueStorage.SafeQueueVisibilityTimeout);
        }

        /// <summary>
        /// Gets the raw message enumerator for the underlying MSMQ.
        /// </summary>
        /// <returns></returns>
        internal MessageEnumerator GetRawEnumerator()
        {
            return this._queue.GetMessageEnumerator2();
        }


        /// <summary>
        /// Gets a safe enumerator that invokes within a retry-policy to transparently refresh message queue connections in the event of a stale-handle.
        /// </summary>
        /// <returns></returns>
        internal SafeMessageEnumerator GetSafeEnumerator()
        {
            return new SafeMessageEnumerator(_factory, this, this.GetRawEnumerator());
        }


        /// <summary>
        /// Gets a specified number of items from the queue.  Allows specification of the
        /// </summary>
        /// <param name="count"></param>
        /// <param name="visibilityTimeout"></param>
        /// <returns>An IEnumerable</returns>
        public IEnumerable<T> Get(int count, TimeSpan visibilityTimeout)
        {

            Guard.ArgumentNotZeroOrNegativeValue(count, "count");

            Guid traceInstanceId = this._logger.TraceIn(count, visibilityTimeout, this._queueName);

            IList<Tuple<Message, MessageQueueDistributedLeaseTransaction>> wrappers = null;
            SafeMessageEnumerator enumerator = null;
   

            try
            {
                List<Tuple<Message, MessageQueueDistributedLeaseTransaction>> receivedQueueMessageWrappers = new List<Tuple<Message, MessageQueueDistributedLeaseTransaction>>(count);

                enumerator = this._retry.Execute<SafeMessageEnumerator>(() =>
                {
                    return GetSafeEnumerator();
                });

                // skipping peek... replaced with move next which call may help us find out how many messags remain
                if (enumerator.MoveNext())
                {
                    int recieveCounter = count;
                    // This loop is guaranteed to exit, since "count" is a const value set when the class is instantiated 
                    // or passed into Get() explicitly.
                    while (recieveCounter > 0)
                    {
                        var tuple = this._retry.Execute<Tuple<Message, MessageQueueDistributedLeaseTransaction>>(() =>
                        {
                            try
                            {
                                CommittableTransaction committableTransaction = new CommittableTransaction(visibilityTimeout.Add(TimeSpan.FromSeconds(5.0)));
                                MessageQueueDistributedLeaseTransaction leaseTxn = new MessageQueueDistributedLeaseTransaction(this._factory, visibilityTimeout, committableTransaction);



                                Message msg = null;
                                using (System.Transactions.TransactionScope scope = new TransactionScope(committableTransaction))
                                {
                                    msg = enumerator.RemoveCurrent(MessageQueueTransactionType.Automatic);
                                    scope.Complete();
                                }

                                return new Tuple<Message, MessageQueueDistributedLeaseTransaction>(msg, leaseTxn);
                            }
                            catch (MessageQueueException mqEx)
                            {
                                if (mqEx.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                                    return null;

                                // BUGFIX: Suppress an unfortunate bug in MSMQ with handling SingleMessage readahead in the presence of out-of-order (user mode) lease timeouts.
                                if (mqEx.MessageQueueErrorCode == MessageQueueErrorCode.MessageAlreadyReceived)
                                    return null;

                                throw;
                            }
                        });
                        if (tuple != null)
                        {
                            receivedQueueMessageWrappers.Add(tuple);
                        }
                        else
                        {
                            break;
                        }

                        recieveCounter--;
                    }


                    wrappers = receivedQueueMessageWrappers;
                }

                // Deserialize into List<T>

                if (wrappers != null)
                {
                    // FOR EACH Message ... create wrapper object to store message and information 
                    // about the transaction and original type etc
                    List<T> newMessages = new List<T>(count);
                    foreach (Tuple<Message, MessageQueueDistributedLeaseTransaction> rec in wrappers)
                    {


                        InflightMessageInfo inflightMessage = new InflightMessageInfo()
                        {
                            ReceiveTransaction = rec.Item2
                        };

                        inflightMessage.OnRetry += MessageRecieveRetryHandler;
                        inflightMessage.OnPoisonMessage += this.PoisonMessageHandler;

                        inflightMessage.QueueMessage = rec.Item1;

                        object deserializedObject = null;
                        try
                        {
                            deserializedObject = this.DeserializeQueueMessage(rec.Item1);
                        }
                        catch (Exception exDeserMessage)
                        {
                            this._logger.TraceError(exDeserMessage);
                            continue;
                        }


                        // If this is the object we're really after, then de-reference it
                        if (deserializedObject is LargeQueueMessageInfo)
                        {
                            inflightMessage.LargeMessageMetadata = deserializedObject as LargeQueueMessageInfo;

                            IStorageFile overflowContentFile = this._overflowStorage.GetFile(inflightMessage.LargeMessageMetadata.FullPath);

                            // Perform the actual uncoupling of the overflow into a proper message
                            FromStream<T> subsequentMessageContentDeserializer = new FromStream<T>(() => { return (T)this._factory.Resolve<T>(); });


                            T deserializedObjectFromStream;
                            using (var overflowStream = overflowContentFile.OpenRead())
                            {
                                deserializedObjectFromStream = subsequentMessageContentDeserializer.MapFrom(overflowStream);
                            }
                            if (deserializedObjectFromStream == null)
                            {
                                continue;
                            }
                            newMessages.Add(deserializedObjectFromStream);


                            deserializedObject = deserializedObjectFromStream;

                        }
                        else
                        {
                            // Just a regular, subsequent queue message of the normal expected type.
                            newMessages.Add((T)deserializedObject);
                        }

                        inflightMessage.MessageObject = deserializedObject;

                        var queueMessage = _inflightMessages.AddOrUpdate(deserializedObject ?? inflightMessage.QueueMessage, inflightMessage, (key, oldValue) =>
                        {
                            oldValue.QueueMessage = null;
                            oldValue.MessageObject = null;
                            return inflightMessage;
                        });

                    }

                    return newMessages;
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Close();
                }
                this._logger.TraceOut(traceInstanceId);
            }
            return new T[0];
        }

        /// <summary>
        /// Helper method to get count of messages in a queue
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            Guid traceInstanceId = this._logger.TraceIn(this._queueName);
            int retVal = 0;
            try
            {
                MSMQ.MSMQManagement managementComClass = (MSMQ.MSMQManagement)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("39CE96FE-F4C5-4484-A143-4C2D5D324229")));

                object qlocation = MsmqProvider.MachineFromQueueRoot(this._queue.FormatName);
                object pathName = null;
                object formatName = _queue.FormatName;

                try
                {
                    managementComClass.Init(ref qlocation, ref pathName, ref formatName);
                    retVal = managementComClass.MessageCount;
                }
                finally
                {
                    Marshal.ReleaseComObject(managementComClass);
                }

                return retVal;
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId, retVal);
            }

        }

      

        internal void RefreshQueueConnection() 
        {
            this._queue = this._provider.getQueueReference(this._queueName);
            MessagePropertyFilter filter = new MessagePropertyFilter();
            filter.ClearAll();
            filter.Body = true;
            filter.Priority = true;
            filter.AppSpecific = true;
            this._queue.MessageReadPropertyFilter = filter;
        }

        #endregion public member implementation

        #region events

        /// <summary>
        /// Handler for messaging queuing read attempt failures.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="msg">The MSMQ message.</param>
        private bool MessageRecieveRetryHandler(InflightMessageInfo sender, Message msg, object objMessage)
        {
            this._logger.TraceInfo(
                 "Failed to process message on queue named '{0}' (Attempt #{1} of {2}) Re-queuing a copy of this message with incremented retry count for later retry. ",
                 this._queueName,
                 msg.AppSpecific.ToString(),
                 Constants.QueueStorage.MaxQueueReadAttempts.ToString());



            bool rslt = true;
            try
            {
                rslt = this.PartialDeleteMessage(sender, msg, objMessage);

                ++msg.AppSpecific;
            }
            catch (Exception ex)
            {

                this._logger.TraceInfo(
                    "Message retry logic failed (PartialDelete failure) to re-queue a message on queue named '{0}'.  (Attempt #{1} of {2}) Removing failed message. Exception: {3}",
                    this._queueName,
                    msg.AppSpecific.ToString(),
                    Constants.QueueStorage.MaxQueueReadAttempts.ToString(), ex.Message);
                rslt = false;
            }

            if (rslt)
            {
                this.Put(this._queue, msg);
            }

            return true;
        }

        /// <summary>
        /// Handler for poison messages.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="msg">The MSMQ message.</param>
        /// <returns></returns>
        private bool PoisonMessageHandler(InflightMessageInfo sender, Message msg, object objMessage)
        {
            this._logger.TraceError(new ApplicationException(
                    string.Format(
                        "[POISON-MESSAGE] Failed to process message on queue named '{0}' after retrying {1} times message was moved to dead-letter queue.",
                        this._queueName, Constants.QueueStorage.MaxQueueReadAttempts)));

            // Move to the dead letter queue.
            this._provider.MoveToDeadLetter(msg);

            // Purge it from our view of the world.
            this.PartialDeleteMessage(sender, msg, objMessage);

            // For callers who want to inspect the structure of the failed Q message.

            if (this.OnSentToDeadLetterQueue != null)
            {
                OnSentToDeadLetterQueue.Invoke(this, (T)objMessage);
            }

            return true;
        }

        #endregion events

        #region private member implementation

        private bool PartialDeleteMessage(InflightMessageInfo inflightMessage, Message msg, object objMessage)
        {


            bool fSuccess = false;

            if (!this._disposed)
            {
                InflightMessageInfo _ToBeRemoved;
                _inflightMessages.TryRemove(objMessage ?? msg, out _ToBeRemoved);
            }


            if (inflightMessage.ReceiveTransaction != null)
            {
                inflightMessage.ReceiveTransaction.Commit();
                fSuccess = true;
                this._logger.TraceInfo(
                    "Failed to process message on queue named '{0}' as part of retry logic.  (Attempt #{1} of {2}) Removing failed message.",
                    this._queueName,
                    msg.AppSpecific.ToString(),
                    Constants.QueueStorage.MaxQueueReadAttempts.ToString());

            }
            else
            {
                this._logger.TraceInfo(
                    "Removal of failed message not completed on queue named '{0}' as part of retry logic. ReceiveTransaction was null. (Attempt #{1} of {2}) Removing failed message.",
                    this._queueName,
                    msg.AppSpecific.ToString(),
                    Constants.QueueStorage.MaxQueueReadAttempts.ToString());
                
            }
            return fSuccess;

        }

   
        /// <summary>
        /// Determines if the size of the proposed message on the queue conforms to MSFT documented guidelines
        /// (http://msdn.microsoft.com/en-US/library/windows/desktop/ms711460.aspx)
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns>
        ///   <c>true</c> if the specified size is allowed queue message size; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsAllowedQueueMessageSize(Int64 size)
        {

            int tmpMessageSizeLimit = 262144;
            return (size >= 0) && (size <= (((tmpMessageSizeLimit - 1) / 4) * 3));
        }


        /// <summary>
        /// Puts the specified message on the provided message queue.
        /// </summary>
        /// <param name="queue">The message queue.</param>
        /// <param name="message">The message.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        private void Put(MessageQueue queue, Message message)
        {
            Guard.ArgumentNotNull(queue, "queue");
            Guard.ArgumentNotNull(message, "message");

            Guid traceInstanceId = this._logger.TraceIn(_queueName);

            try
            {
                message.Recoverable = true;
                this._retry.Execute(() =>
                {
                    queue.Send(message, MessageQueueTransactionType.Single);
                });
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId);
            }
        }


        /// <summary>
        /// Deserializes a queue message into a wrapped object, or LargeQueueMessageInfo that will then need to be unbundled for real work.
        /// </summary>
        /// <param name="queueMsg">The queue MSG.</param>
        /// <returns></returns>
        private object DeserializeQueueMessage(Message queueMsg)
        {
            Guid traceInstanceId = this._logger.TraceIn(queueMsg, _queueName);
            try
            {
                Type type = typeof(T);
                XmlMessageFormatter formatter = new XmlMessageFormatter(new Type[] { typeof(byte[]) });


                using (MemoryStream ms = new MemoryStream(formatter.Read(queueMsg) as byte[]))
                {
                    // Set a default "large" type so that we don't have to cast as we create
                    FromStream<LargeQueueMessageInfo> msgDeserializer = new FromStream<LargeQueueMessageInfo>(() => { return new LargeQueueMessageInfo(); });
                    try
                    {
                        long length = ms.Length;
                        this._logger.TraceInfo("DeserializeQueueMessage attempting deserialize (assuming an ordinary sized message)");

                        // first try, a regular deserialize.
                        object deserializedObject = this._dataDeserializer.MapFrom(ms);
                        this._logger.TraceInfo("DeserializeQueueMessage completed deserialize of an ordinary sized message");

                        // If the appropriate object type appears, deserialize as "type" run time.
                        // This is mostly relevant for large messages filtered through the back door as XDocument or XmlElement.
                        if (Msmq<T>.IsAllowedQueueMessageSize(length))
                        {
                            if (type == typeof(XDocument) || type == typeof(XElement))
                            {
                                XNode contentDoc = deserializedObject as XNode;
                                if (contentDoc != null)
                                {

                                    this._logger.TraceInfo("DeserializeQueueMessage found xml wrapper over the message");

                                    using (XmlReader reader = contentDoc.CreateReader())
                                    {
                                        reader.MoveToContent();
                                        this._logger.TraceInfo("DeserializeQueueMessage checking xml wrapper to see if it's holding a LargeQueueMessageInfo object");

                                        if (string.Compare(reader.Name, typeof(LargeQueueMessageInfo).Name, false) == 0)
                                        {
                                            this._logger.TraceInfo("DeserializeQueueMessage YES - Xml wrapper found holding a LargeQueueMessageInfo object");

                                            ms.Seek(0, SeekOrigin.Begin);
                                            this._logger.TraceInfo("DeserializeQueueMessage Begin Deserializing LargeQueueMessageInfo Object");
                                            deserializedObject = msgDeserializer.MapFrom(ms);
                                            this._logger.TraceInfo("DeserializeQueueMessage Completed Deserializing LargeQueueMessageInfo Object");
                                        }
                                    }
                                }
                            }
                        }
                        return deserializedObject;
                    }
                    catch (System.Runtime.Serialization.SerializationException)
                    {
                        // let's reset our ms so that we can check it below.
                        ms.Seek(0, SeekOrigin.Begin);
                    }

                    this._logger.TraceInfo("DeserializeQueueMessage standard deserialization failed.");

                    // Fallthrough - the only time we get here is if the deserialization throws an exception up above.  In 
                    // this case, we try to tunnel a large queue message info out out the backdoor.

                    // Second try, the message is a large-object queue message.  Make
                    // some special allowance for that.

                    this._logger.TraceInfo("DeserializeQueueMessage making last-ditch attempt to deserialize as a LargeQueueMessageInfo object.");

                    return msgDeserializer.MapFrom(ms);
                }

            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                this._logger.TraceOut(traceInstanceId);
            }
        }



        #endregion private member implementation

        #region private event handlers


        private Task OnBeforeRetryHandler(object sender, OnBeforeRetryEventArgs e)
        {
            MessageQueueException mqEx = e.Exception as MessageQueueException;
            if (mqEx != null)
            {
                // If they released the queue, re-request it -
                if (mqEx.MessageQueueErrorCode == MessageQueueErrorCode.StaleHandle)
                {
                    RefreshQueueConnection();
                }

            }

            return Task.FromResult<int>(0);
        }


        private void OnIsTransientRetryHandler(object sender, OnIsTransientEventArgs e)
        {

            MessageQueueException mqEx = e.Exception as MessageQueueException;
            if (mqEx != null)
            {
                e.Result = MsmqProvider.IsMessageQueueExceptionTransient(mqEx);
            }
        }
        #endregion private event handlers

        #region dispose pattern


        internal class SafeMessageEnumerator : System.Collections.IEnumerator
        {
            IRetryPolicy _retry;

            MessageEnumerator _inner;

            Msmq<T> _queue;

            public SafeMessageEnumerator(Interfaces.ICoreServiceFactory factory ,Msmq<T> q,
                MessageEnumerator toWrap)
            {
                this._queue = q;
                this._inner = toWrap;

                this._retry = factory.GetRetryPolicy("Msmq.SafeMessageEnumerator");
                this._retry.OnIsTransient += this.OnIsTransientRetryHandler;
                this._retry.OnBeforeRetry += OnBeforeRetryHandler;
            }

            public bool MoveNext()
            {
                return this._retry.Execute(() => { return this._inner.MoveNext(); });
            }

            public Message RemoveCurrent(MessageQueueTransactionType txType)
            {
                return _retry.Execute(() => { return _inner.RemoveCurrent(txType); });
            }

            public object Current
            {
                get
                {
                    throw new NotSupportedException();
                }  
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Close()
            {
                this._inner.Close();
            }

            private Task OnBeforeRetryHandler(object sender, OnBeforeRetryEventArgs e)
            {
                MessageQueueException mqEx = e.Exception as MessageQueueException;
                bool refresh = false;
                if (mqEx != null)
                {
                    refresh |= (mqEx.MessageQueueErrorCode == MessageQueueErrorCode.StaleHandle);

                    // Handle the case where the underlying handle has become invalid (E_HANDLE).
                    refresh |= (mqEx.MessageQueueErrorCode == (MessageQueueErrorCode)unchecked((int)0x80070006));

                    if (refresh)
                    {
                        this._queue.RefreshQueueConnection();
                        this._inner = this._queue.GetRawEnumerator();
                    }
                }

                return Task.FromResult<int>(0);
            }

            private void OnIsTransientRetryHandler(object sender, OnIsTransientEventArgs e)
            {

                MessageQueueException mqEx = e.Exception as MessageQueueException;
                if (mqEx != null)
                {
                    e.Result = MsmqProvider.IsMessageQueueExceptionTransient(mqEx);
                }
            }
        }


        /// <summary>
        /// Wrapper object over a <see cref="System.Transactions.CommittableTransaction"/> that automatically releases 
        /// the lease on the broker, and the actual underlying <see cref="System.Transactions.TransactionScope"/> if not finished
        /// within a certain period of time.
        /// </summary>
        internal class MessageQueueDistributedLeaseTransaction
        {
            public delegate bool AbortHandler();

            CommittableTransaction _transactionScope;

            public DateTime Expiry;

            public AbortHandler OnAbort;
            
            Interfaces.ITraceEventProvider _logger;

            public MessageQueueDistributedLeaseTransaction(Interfaces.ICoreServiceFactory factory, TimeSpan maxLifeSpan, 
                CommittableTransaction _scope)
            {
                Guard.ArgumentNotNull(factory, "factory");

                this._logger = factory.GetTraceManager()["QueueStorageComponent"];

                _transactionScope = _scope;
                this.Expiry = System.DateTime.Now.Add(maxLifeSpan);


                // A cheap kind of "scheduled task", just fires and evaluates the ref counter on 
                // the originating worker task, and decides whether or not to dispose of itself
                // and its associated MessageReceiver.
                var task = new Task(async () =>
                {
                    await Task.Delay(maxLifeSpan).ConfigureAwait(false);
                    if (_scope.TransactionInformation.Status == TransactionStatus.Active)
                    {
                        // Time to abort the operation.
                        // Dispatch failure notification to our delegate - if they think it's appropriate to 
                        // re-enqueue the message, we don't abort the transaction...  otherwise, it'll go back 
                        // onto the queue as a result of our transaction check in the method below.
                        Abort();
                    }
                    else if (_scope.TransactionInformation.Status == TransactionStatus.Aborted)
                    {
                        this._logger.TraceWarning("MessageQueueDistributedLeaseTransaction.TimeOut found wrapped txn scope already aborted prior to timeout.  This likely indicates improper handling of a poison message.");
                    }

                    
                });


                // Start the loony, and keep the lint happy
                task.Start();
            }
           

            public void Abort()
            {
                bool result = true;
                if (OnAbort != null)
                {
                    result = OnAbort();
                }

                if (result == false && _transactionScope != null)
                {
                    _transactionScope.Rollback();
                    this._transactionScope = null;
                }
            }

            public void Commit()
            {
                if (_transactionScope != null) 
                {
                    if (_transactionScope.TransactionInformation.Status == TransactionStatus.Aborted)
                    {
                        this._logger.TraceWarning("MessageQueueDistributedLeaseTransaction.Commit - txn was already aborted prior to commit request!!!");
                    }

                    _transactionScope.Commit();
                    this._transactionScope = null;
                }
            }
        }


        /// <summary>
        /// Class that tracks in-transaction messages destined for a worker thread from the QueueConsumer.  The relevant <see cref="T:MessageQueueDistributedLeaseTransaction"/> 
        /// that gets dispatched to the <see cref="M:PipelineQueueWorker.QueueConsumer.ThreadProc()"/> method when message data
        /// is successfully unpackaged from the queue needs to be tracked so that  work may be committed - the poison message
        /// detection code is also constructed within this class.
        /// </summary>
        internal class InflightMessageInfo
        {
            public LargeQueueMessageInfo LargeMessageMetadata { get; set; }

            public Message QueueMessage { get; set; }


            public MessageQueueDistributedLeaseTransaction ReceiveTransaction
            {
                get { return this._txn; }
                set
                {
                    this._txn = value;
                    this._txn.OnAbort += this.OnAbort;
                }
            }

            public object MessageObject { get; set; }

            public delegate bool MessageRetryHandler(InflightMessageInfo sender, Message msg, object objMessage);
            public delegate bool PoisonMessageHandler(InflightMessageInfo sender, Message msg, object objMessage);

            public MessageRetryHandler OnRetry;
            public PoisonMessageHandler OnPoisonMessage;

            private MessageQueueDistributedLeaseTransaction _txn;


            private bool OnAbort()
            {
                bool rslt = true;

                try
                {
                    if (QueueMessage.AppSpecific < Constants.QueueStorage.MaxQueueReadAttempts)
                    {
                        if (OnRetry != null)
                        {
                            rslt = OnRetry(this, QueueMessage, MessageObject);
                        }

                    }
                    else
                    {

                        if (OnPoisonMessage != null)
                        {
                            rslt = OnPoisonMessage(this, QueueMessage, MessageObject);
                        }
                    }

                    return rslt;
                }
                catch (Exception)
                {
                    return false;
                }
            }

        }
        #endregion dispose pattern


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void DisposedCheck()
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(typeof(Msmq<>).FullName);
            }
        }

        ~Msmq()
        {
            this.Dispose(false);
        }

        private void Dispose(Boolean disposing) 
        {
            if (!this._disposed) 
            {
                if (disposing) 
                {
                    this._inflightMessages.Clear();
                }

                // Indicate that the instance has been disposed.
                this._disposed = true;
            }
        }
    }
}
