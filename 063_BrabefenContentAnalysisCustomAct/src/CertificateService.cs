/*
 * Fills the installer's ComboBox table with the local machine's SSL certificates, so a dialog can
 * offer them for the SSL_CERTIFICATE_THUMBPRINT property. BindStoreCertificates gets its list from
 * RetrieveIISCertificates. That method reads the local machine's personal and WebHosting stores
 * through GetCertificates, drops duplicate thumbprints and puts a placeholder entry first. Each
 * entry then becomes one temporary row through InsertRecord. Failures are logged rather than
 * raised, so the action always reports success, even when the list is partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WindowsInstaller = Microsoft.Deployment.WindowsInstaller;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public class CertificateService : ICertificateService
    {
        /// <summary>
        /// The target table and property of every inserted row; each row's values follow the
        /// ComboBox columns Property, Order, Value, Text.
        /// </summary>
        private string tableName = "ComboBox";
        private string comboBoxProperty = "SSL_CERTIFICATE_THUMBPRINT";

        #region Custom Actions
        /// <summary>
        /// It binds certificates to SSL Certificate combobox.
        /// </summary>
        /// <param name="session">Contextual information available to custom actions</param>
        [WindowsInstaller.CustomAction]
        public WindowsInstaller.ActionResult BindStoreCertificates(WindowsInstaller.Session session)
        {
            List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> availablelCertificates = RetrieveIISCertificates();

            // Starts at 1, so the placeholder gets order 1 and the first real certificate gets
            // order 2; the combobox sorts its entries by this number.
            int order = 1;
            try
            {
                foreach (Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto certificate in availablelCertificates)
                {
                    string value = certificate.Thumbprint;
                    string text = certificate.CertificateName;
                    // The thumbprint is the value stored in the property when the entry is chosen,
                    // and the name is the text the user sees.
                    object[] objectData = { comboBoxProperty, order, value, text };
                    this.InsertRecord(session, tableName, objectData);
                    order++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, but the rows inserted before it stay, and the action
                // still returns success below.
                session.Log(string.Format("An error occured while binding certificates. Exception Details: {0}", ex.Message));
                Logger.Instance.Error(string.Format("An error occured while binding certificates. Exception Details: {0}", ex.Message));
            }
            session.Log("Closing view");

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// It inserts record to the database.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="tableName"></param>
        /// <param name="objects"></param>
        private void InsertRecord(WindowsInstaller.Session session, string tableName, object[] objects)
        {
            WindowsInstaller.Database database = session.Database;

            // TEMPORARY keeps the new row only in the running session's in-memory database rather
            // than in the package, and the question marks of the generated insert are filled from
            // the record.
            string query = string.Concat(database.Tables[tableName].SqlInsertString, " TEMPORARY");

            using (WindowsInstaller.View view = database.OpenView(query))
            {
                // The record's fields must match the table's columns in both number and order.
                WindowsInstaller.Record record = new WindowsInstaller.Record(objects);
                view.Execute(record);
            }
        }
        #endregion

        #region Methods

        private List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> RetrieveIISCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            //Checking Certificate type under WebHosting
            var certType = new X509Store("WebHosting", StoreLocation.LocalMachine);

            // Each store is read on its own, so a failure in one store yields only that store's
            // partial or empty list and does not affect the other.
            List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> lstValidMyStoreCert = GetCertificates(store);
            // Personal-store entries come first in the concatenation, so a certificate found in
            // both stores keeps its personal-store name after grouping by thumbprint.
            List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> lstValidWebHostingStoreCert = GetCertificates(certType);

            // Combining the results of both store to list and also filtering common thumbprint(s) from both store
            List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> AvailableCertificates = lstValidMyStoreCert
                .Concat(lstValidWebHostingStoreCert)
                .GroupBy(x => x.Thumbprint)
                .Select(y => y.First())
                .ToList();

            // The placeholder's value and text are the same constant, so choosing it stores that
            // text in the property instead of a thumbprint.
            AvailableCertificates.Insert(0, new Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto { CertificateName = Constants.DefaultCertificateValue, Thumbprint = Constants.GetDefaultCertificateValue });

            return AvailableCertificates;
        }


        private List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> GetCertificates(X509Store store)
        {
            List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto> lstCertificate = new List<Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto>();
            try
            {
                // The store is opened read-only, and the finally block closes it whether or not
                // the listing succeeds.
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // Only certificates whose expiry, parsed back from its text form into a local
                    // date, is not earlier than the current moment are listed.
                    var expirationDate = DateTime.Parse(certificate.GetExpirationDateString());
                    if (expirationDate >= DateTime.Now)
                    {
                        // When a certificate has no friendly name, its Subject is shown instead.
                        lstCertificate.Add(new Brabefen.ContentAnalysis.CustomActions.Models.CertificateDto { CertificateName = string.IsNullOrEmpty(certificate.FriendlyName) ? certificate.Subject : certificate.FriendlyName, Thumbprint = certificate.Thumbprint });
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the certificates added before the failure
                // are still returned.
                Logger.Instance.Error(string.Format( "An error occured while getting certificate list from {0} store. Exception Details:  {1}",store.Name, ex.Message));
            }
            finally
            {
                store.Close();
            }

            return lstCertificate;
        }

        #endregion
    }
}
