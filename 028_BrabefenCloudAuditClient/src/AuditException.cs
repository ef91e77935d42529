 /*
  * An exception type that passes its message, and any wrapped cause, straight to
  * ApplicationException.
  */
 using System;
 
 namespace Brabefen.Cloud.Audit.Client
 {
     public class AuditException : ApplicationException
     {
         public AuditException(string message)
             :  base(message)
         {
         }
 
         /// <summary>
         /// The wrapped exception becomes InnerException, so the underlying failure stays
         /// available.
         /// </summary>
         public AuditException(string message, Exception innerException)
             : base(message, innerException)
         {
         }
     }
 }
