/*
 * Sends mail over SMTP through System.Net.Mail. The two string-based overloads read attachment
 * files from disk into memory streams and build an Email or an EmailWithTemplate. Each then hands
 * it to the IEmail overload. That overload takes SMTP settings from the passed IMailSettings or,
 * when that is null, from configuration. It composes the message and makes up to three send
 * attempts. It disposes the email and its composed form, when present, whether sending succeeds or
 * throws. GetBodyContent separately loads a language-specific HTML template through the "core"
 * file storage provider and fills in its placeholders.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	[Obsolete("Please use the Notification service instead of EmailManager to send mail or messages.")]
	public class EmailManager : IEmailManager
	{
		private ICoreServiceFactory _factory;

		private const string DEFAULT_FROM_ADDRESS = "noreply@notifications.example";
		private const string DEFAULT_EMAIL_TEMPLATE_FOLDER = "templates";
		private ITraceEventProvider _logger;

		public EmailManager(ICoreServiceFactory factory)
		{
			_factory = factory;
			// Errors, retry notices and success messages from every overload go to this provider,
			// which is registered under the "IdentityComponent" source name.
			_logger = factory.GetTraceEventProvider("IdentityComponent");
		}

		[Obsolete("Deprecated, please use SendEmail(IEmail email, IMailSettings mailSettings = null) instead.")]
		public void SendEmail(string toAddress, string subject, string body, string fromAddress, bool isHtml, List<string> attachments = null, IMailSettings mailSettings = null)
		{
			try
			{
				// This stays null when no attachment paths are given, so Email receives null
				// rather than an empty list.
				List<IEmailAttachment> emailAttachments = null;

				if (attachments != null)
				{
					emailAttachments = new List<IEmailAttachment>();
					foreach (var attachment in attachments)
					{
						// A missing path throws FileNotFoundException before the email is built.
						// The outer catch logs it and rethrows.
						if (File.Exists(attachment))
						{
							using (var fs = File.OpenRead(attachment))
							{
								// The stream is sized to the file and filled directly through its
								// buffer, so its position stays at 0, ready to be read. It
								// outlives the using block, which closes only the file stream.
								var ms = new MemoryStream();
								ms.SetLength(fs.Length);
								fs.Read(ms.GetBuffer(), 0, (int)fs.Length);

								EmailAttachment emailAttachment = new EmailAttachment();
								emailAttachment.FileName = Path.GetFileName(attachment);
								emailAttachment.Stream = ms;
								// The MIME type comes from the file extension; for example,
								// "report.pdf" gives "application/pdf".
								emailAttachment.ContentType = MimeMapping.GetMimeMapping(emailAttachment.FileName);

								emailAttachments.Add(emailAttachment);
							}
						}
						else
						{
							throw new FileNotFoundException(string.Format("Attachment file {0} not found", attachment));
						}
					}
				}

				var email = new Email(toAddress.Split(',').ToList(), fromAddress, subject, body, isHtml, emailAttachments);

				SendEmail(email, mailSettings);
			}
			catch (Exception ex)
			{
				_logger.TraceError(ex);
				throw;
			}
		}

		[Obsolete("Deprecated, please use SendEmail(IEmail email, IMailSettings mailSettings = null) instead.")]
		public void SendEmail(string toAddress, string templateName, string fromAddress, Dictionary<string, string> subjectPlaceholders, Dictionary<string, string> contentPlaceholders, string language = "en", bool isHtml = false, List<string> attachments = null, IMailSettings mailSettings = null)
		{

			try
			{
				// The template email reads its files from the "core" file storage provider. The
				// recipient string and the attachments are added after construction.
				var email = new EmailWithTemplate(_factory.GetFileStorageProvider("core"), templateName, subjectPlaceholders, contentPlaceholders, language, fromAddress);
				email.AddToAddress(toAddress);

				if (attachments != null)
				{
					foreach (var attachment in attachments)
					{
						if (File.Exists(attachment))
						{
							using (var fs = File.OpenRead(attachment))
							{
								var ms = new MemoryStream();
								ms.SetLength(fs.Length);
								fs.Read(ms.GetBuffer(), 0, (int)fs.Length);

								EmailAttachment emailAttachment = new EmailAttachment();
								emailAttachment.FileName = Path.GetFileName(attachment);
								emailAttachment.Stream = ms;
								emailAttachment.ContentType = MimeMapping.GetMimeMapping(emailAttachment.FileName);

								email.AddAttachment(emailAttachment);
							}
						}
						else
						{
							throw new FileNotFoundException(string.Format("Attachment file {0} not found", attachment));
						}
					}
				}

				// Disposal of the email happens inside the main overload's finally block.
				SendEmail(email, mailSettings);
			}
			catch (Exception ex)
			{
				_logger.TraceError(ex);
				throw;
			}
		}

		public void SendEmail(IEmail email, IMailSettings mailSettings = null)
		{
			IEmail composedMail = null;
			try
			{
				var cfgMgr = _factory.GetConfigurationManager();
				string sUsername = string.Empty, sPwd = string.Empty, server = string.Empty;
				int port;
				bool useSSL, requireAuth;

				// When settings are passed, all five SMTP values come from them and the password
				// is used as given.
				if (mailSettings != null)
				{
					sUsername = mailSettings.SmtpUsername;
					sPwd = mailSettings.SmtpPwd;
					server = mailSettings.SmtpServer;
					useSSL = mailSettings.SmtpUseSsl;
					port = mailSettings.SmtpPort;
#pragma warning disable CS0618 // Type or member is obsolete
					requireAuth = mailSettings.SmtpRequireAuthentication;
#pragma warning restore CS0618 // Type or member is obsolete
				}
				else
				{
					// Missing settings fall back to username "na", an empty password, port 25, SSL
					// on and authentication on. A value that cannot be parsed throws
					// FormatException, which the outer catch logs and rethrows.
					sUsername = cfgMgr.GetSetting("SmtpUsername") ?? "na";
					sPwd = cfgMgr.GetSetting("SmtpPwd") ?? string.Empty;
					port = int.Parse(cfgMgr.GetSetting("SmtpPort") ?? "25");
					useSSL = bool.Parse(cfgMgr.GetSetting("SmtpUseSsl") ?? "true");
					requireAuth = bool.Parse(cfgMgr.GetSetting("SmtpRequireAuthentication") ?? "true");
					if (!string.IsNullOrWhiteSpace(sPwd))
					{
						// The configured password is stored protected and is unprotected only when
						// it is not blank.
						sPwd = MachineKeyStringProtector.Unprotect(sPwd);
					}
					server = cfgMgr.GetSetting("SmtpServer");
				}

				// The message is composed before the server check, so composition errors surface
				// even when no server is set.
				composedMail = email.ComposeEmail();

				// Without authentication, blank credentials are still assigned to the client on
				// each attempt.
				if (!requireAuth)
				{
					sUsername = string.Empty;
					sPwd = string.Empty;
				}

				// With no server configured, nothing is sent and no error is raised; the method
				// just disposes and returns.
				if (!string.IsNullOrEmpty(server))
				{
					var message = new MailMessage();
					// The address lists are joined back into one comma-separated string, which
					// MailAddressCollection.Add parses. Cc and Bcc are added only when non-empty,
					// because Add rejects an empty string.
					message.To.Add(string.Join(",", composedMail.To));
					if (composedMail.Cc.Count > 0)
					{
						message.CC.Add(string.Join(",", composedMail.Cc));
					}
					if (composedMail.Bcc.Count > 0)
					{
						message.Bcc.Add(string.Join(",", composedMail.Bcc));
					}
					message.From = new MailAddress(composedMail.From);
					message.Subject = composedMail.Subject;
					message.IsBodyHtml = composedMail.IsBodyHtml;
					// The body is carried as an alternate view whose media type, HTML or plain
					// text, follows IsBodyHtml.
					message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(composedMail.Body, null, composedMail.IsBodyHtml ? System.Net.Mime.MediaTypeNames.Text.Html : System.Net.Mime.MediaTypeNames.Text.Plain));
					if (composedMail.Attachments != null && composedMail.Attachments.Any())
					{
						foreach (var attachment in composedMail.Attachments)
						{
							// A malformed ContentType string on an attachment throws
							// FormatException here.
							var attchType = new System.Net.Mime.ContentType(attachment.ContentType);
							var attch = new System.Net.Mail.Attachment(attachment.Stream, attchType);
							attch.ContentDisposition.FileName = attachment.FileName;
							message.Attachments.Add(attch);
						}
					}

					// If the first two attempts fail, each failure is logged as info and retried.
					// The third failure is logged as an error and rethrown. For example, fail,
					// fail, succeed logs success with "Retries: 2".
					int retries = 0;
					bool retry;
					do
					{
						retry = false;
						try
						{
							// A new client is created and disposed on each attempt.
							using (var smtp = new SmtpClient(server, port))
							{
								var credential = new System.Net.NetworkCredential(sUsername, sPwd);
								smtp.Credentials = credential;
								smtp.EnableSsl = useSSL;
								smtp.Send(message);
							}
						}
						catch (Exception ex)
						{
							retries++;
							if (retries < 3)
							{
								_logger.TraceInfo(string.Format("Received error '{0}' when trying to send email. Retrying ({1} of 3).", ex.Message, retries.ToString()));
								retry = true;
							}
							else
							{
								_logger.TraceError(ex);
								throw;
							}
						}

						if (!retry)
						{
							_logger.TraceInfo(string.Format("Email send successfully. (Retries: {0})", retries.ToString()));
						}
					} while (retry);
				}
			}
			catch (Exception ex)
			{
				// A final send failure reaches this handler too, so it is logged a second time
				// before being rethrown.
				_logger.TraceError(ex);
				throw;
			}
			finally
			{
				// The original email is disposed even when composing or sending failed.
				if (email != null)
				{
					email.Dispose();
				}

				if (composedMail != null)
				{
					composedMail.Dispose();
				}
			}

		}

		/// <summary>
		/// If the template resolves to no existing file, the body is empty and placeholder
		/// replacement leaves it empty.
		/// </summary>
		public string GetBodyContent(string templateName, Dictionary<string, string> contentPlaceholders, string language = "en")
		{
			var fileStorage = _factory.GetFileStorageProvider("core");
			var bodyTempl = GetHtmlTemplateFilePath(templateName, language, fileStorage);

			var result = GetTemplateContent(bodyTempl, fileStorage);
			return ReplacePlaceHolders(contentPlaceholders, result);
		}

		/// <summary>
		/// Each key is replaced as literal text in dictionary order, so keys must include their own
		/// delimiters, for example {"{name}": "World"}. A later key can also match text inserted by
		/// an earlier value. A null dictionary returns the body unchanged.
		/// </summary>
		private string ReplacePlaceHolders(Dictionary<string, string> placeholders, string body)
		{
			if (placeholders != null)
			{
				foreach (var placeholder in placeholders)
				{
					body = body.Replace(placeholder.Key, placeholder.Value);
				}
			}

			return body;
		}

		/// <summary>
		/// Returns the whole file as text, or an empty string when the path does not exist in
		/// storage.
		/// </summary>
		private string GetTemplateContent(string templatePath, IFileStorageProvider fileStorage)
		{
			var body = string.Empty;
			if (fileStorage.FileExists(templatePath))
			{
				using (StreamReader reader = new StreamReader(fileStorage.GetFile(templatePath).OpenRead()))
				{
					body = reader.ReadToEnd();
				}
			}
			else
			{
				return string.Empty;
			}

			return body;
		}

		/// <summary>
		/// Builds templates\{language}\{name}\{name}.envelope and switches to the "en" folder when
		/// that file is absent. The fallback path is returned without checking that it exists.
		/// </summary>
		private string GetEnvelopeFilePath(string templateName, string language, IFileStorageProvider fileStorage)
		{
			var filesPath = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, string.Format("{0}\\{1}\\{2}.envelope", language, templateName, templateName));

			if (!fileStorage.FileExists(filesPath))
			{
				filesPath = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, string.Format("{0}\\{1}\\{2}.envelope", "en", templateName, templateName));
			}

			return filesPath;
		}

		/// <summary>
		/// For templateName "welcome" and language "de", this tries
		/// templates\de\welcome\welcome.html, then templates\en\welcome\welcome.html. The fallback
		/// path is returned unchecked.
		/// </summary>
		private string GetHtmlTemplateFilePath(string templateName, string language, IFileStorageProvider fileStorage)
		{
			var filesPath = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, string.Format("{0}\\{1}\\{2}.html", language, templateName, templateName));

			if (!fileStorage.FileExists(filesPath))
			{
				filesPath = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, string.Format("{0}\\{1}\\{2}.html", "en", templateName, templateName));
			}

			return filesPath;
		}
	}
}
