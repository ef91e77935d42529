/*
 * Base for partial operation engines. It takes a PartialOperation, casts its config to
 * InternalPartialOperationConfig, and builds a StorageSessionPool from the config's storage
 * options. One session is checked out of the pool and serves as StorageSession for the engine's
 * life. Dispose returns that session to the pool and then disposes the pool; the finalizer path
 * touches neither.
 */
using System;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  internal abstract class PartialEngineBase: IDisposable
  {
    #region Fields
    private readonly PartialOperation operation;
    private readonly InternalPartialOperationConfig operationConfig;
    private readonly StorageSessionPool storageSessionPool;
    private readonly StorageSession storageSession;

    private bool disposed;
    #endregion

    #region Properties
    internal PartialOperation Operation
    {
      get { return operation; }
    }

    internal InternalPartialOperationConfig OperationConfig
    {
      get { return operationConfig; }
    }

    internal System.Collections.Generic.IList<OperationMessage> OperationMessages
    {
      get { return operation.OperationMessages; }
    }

    internal StorageSession StorageSession
    {
      get { return storageSession; }
    }

    internal StorageSessionPool StorageSessionPool
    {
      get { return storageSessionPool; }
    }
    #endregion

    #region Constructors
    #region protected PartialEngineBase()
    protected PartialEngineBase(PartialOperation operation)
    {
      // Still open for further initialization by subclass
      this.operation = operation;
      // The cast throws InvalidCastException if the operation carries any other config type.
      operationConfig = (InternalPartialOperationConfig)operation.OperationConfig;
      storageSessionPool = new StorageSessionPool(operation.OperationConfig.StorageOptions);
      // The session is taken from the pool before any subclass constructor body runs.
      storageSession = this.StorageSessionPool.GetStorageSession();
    }
    #endregion
    #endregion

    #region Destructor
    #region ~PartialEngineBase()
    ~PartialEngineBase()
    {
      // The finalizer passes false, so the pool and session are left alone on this path.
      Dispose(false);
    }
    #endregion
    #endregion

    #region Methods
    #region Dispose()
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposed flag makes repeat calls no-ops. The session goes back to the pool before the
    /// pool itself is disposed.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          StorageSessionPool.ReturnStorageSession(storageSession);
          StorageSessionPool.Dispose();
        }

        disposed = true;
      }
    }
    #endregion
    #endregion
  }
}
