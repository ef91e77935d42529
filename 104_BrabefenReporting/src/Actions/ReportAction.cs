using System;

using Brabefen.Actions;

namespace Brabefen.Reporting.Actions
{
	/// <summary>
	/// Attribute describing the node scopes a report action applies to, including version history retrieval
	/// </summary>
	public class ReportScopeAttribute : Attribute
	{
		private bool _connection, _list, _folder, _listItem, _listItemVersion;
		/// <summary>
		/// Accessor to report the connection scope
		/// </summary>
		public bool ReportConnection
		{
			get { return this._connection; }
		}
		private bool _nodeChildren = true, _folderItems = true;

		/// <summary>
		/// Constructor to setup the scope that is applied to the action.
		/// </summary>
		/// <param name="includeConnections">Apply to connection nodes.</param>
		/// <param name="includeLists">Apply to list nodes.</param>
		/// <param name="includeFolders">Apply to folder nodes.</param>
		/// <param name="includeListItems">Apply to list item nodes.</param>
		/// <param name="includeVersions">Apply to version nodes.</param>
		public ReportScopeAttribute(bool includeConnections, bool includeLists, bool includeFolders, bool includeListItems, bool includeVersions)
		{
			this._connection = includeConnections;
			this._list = includeLists;
			this._folder = includeFolders;
			this._listItem = includeListItems;
			this._listItemVersion = includeVersions;
		}

		/// <summary>
		/// Constructor to setup the scope that is applied to the action.
		/// </summary>
		/// <param name="includeConnections">Apply to connection nodes.</param>
		/// <param name="includeLists">Apply to list nodes.</param>
		/// <param name="includeFolders">Apply to folder nodes.</param>
		/// <param name="includeListItems">Apply to list item nodes.</param>
		/// <param name="includeVersions">Apply to version nodes.</param>
		/// <param name="includeChildren">Include and list folder list items nodes.</param>
		public ReportScopeAttribute(bool includeConnections, bool includeLists, bool includeFolders, bool includeListItems, bool includeVersions, bool includeChildren)
		{
			this._connection = includeConnections;
			this._list = includeLists;
			this._folder = includeFolders;
			this._listItem = includeListItems;
			this._listItemVersion = includeVersions;
			this._nodeChildren = includeChildren;
			this._folderItems = includeChildren;
		}

		/// <summary>
		///  determines if the action will run on list item versions
		/// </summary>
		internal bool IncludeVersions
		{
			get { return this._listItemVersion; }
		}

		/// <summary>
		/// determines if the action will run on the nodes children
		/// </summary>
		internal bool IncludeChildren
		{
			get { return this._nodeChildren; }
		}

		/// <summary>
		/// determines if the action will run on a folders items
		/// </summary>
		internal bool IncludeItems
		{
			get { return this._folderItems; }
		}

		/// <summary>
		/// Gets whether the attribute applies to a given node.
		/// </summary>
		/// <param name="node">The node to check; can be null.</param>
		/// <returns>True if the node passes the scope criteria, False otherwise.</returns>
		public virtual bool AppliesTo(object node)
		{
			if (node == null)
				return false;

			if (typeof(IReportableNode).IsAssignableFrom(node.GetType()))
				return true;

			if (this._connection && node is Explorer.Connection)
				return true;

			if (this._list && node is Explorer.List)
				return true;

			if (this._folder && node is Explorer.Folder)
				return true;

			if (this._listItem && node is Explorer.ListItem)
				return true;

			if (this._listItemVersion && node is Explorer.ListItemVersion)
				return true;

			return false;
		}
	}

	#region Attributes
	/// <summary>
	/// Indicates that the member should be included in the report.
	/// </summary>
	public class ReportPropertyAttribute : Attribute
	{
		/// <summary>
		/// Constructor for ReportPropertyAttribute
		/// </summary>
		public ReportPropertyAttribute() : base() { }
	}
	#endregion

	#region Data
	/// <summary>
	/// Class that stores information about reporting on a particular node
	/// </summary>
	[TargetCardinality(Cardinality.ZeroOrMore)]
	[TargetType(typeof(Explorer.Node))]
	public abstract class ReportAction : Brabefen.Actions.Action
	{
		public static readonly string GeneratedReportPathPropertyName = "GeneratedReportPath";

		#region AbstractMethods

		/// <summary>
		/// Name of the report.
		/// </summary>
		public virtual string ReportName
		{
			get
			{
				object[] ss_attributes = this.GetType().GetCustomAttributes(typeof(NameAttribute), true);
				if (ss_attributes != null && ss_attributes.Length > 0)
				{
					NameAttribute nameAttribute = (NameAttribute)ss_attributes[0];
					return nameAttribute.Name;
				}
				return this.GetType().Name;
			}
		}

		/// <summary>
		/// Generates the report and returns the path of the generated file.
		/// </summary>
		protected abstract string RunGenerate(Brabefen.Actions.IXMLAbleList source, Data.DatabaseCeTable target, Office.OfficeDocPackage report);

		#endregion AbstractMethods

		/// <summary>
		/// Method invoked by action execution call.
		/// </summary>
		protected override void RunAction(Brabefen.Actions.IXMLAbleList source, Brabefen.Actions.IXMLAbleList target)
		{
			LogItem oLogItem = null;
			try
			{
				if (source == null)
				{
					FireSourceLinkChanged(target == null ? "" : target.ToString());
					FireTargetLinkChanged("");
				}
				oLogItem = new LogItem("Report Action", this.ReportName, "", System.IO.Path.GetTempFileName(), ActionOperationStatus.Running);
				FireOperationStarted(oLogItem);

				using (Data.DatabaseCe source_database = new Data.DatabaseCe(Settings.ReportDatabase, null, false))
				{
					Data.DatabaseCeTable oDB = source_database.NewTable();
					oDB.TableName = this.ReportName + System.Environment.NewLine + DateTime.Now.ToString("MM/dd/yyyy hh:mm tt");
					oDB.Commit();

					if (CheckForAbort())
						return;

					oLogItem.Information = "Extracting the properties...";
					oLogItem.Details += oLogItem.Information + System.Environment.NewLine;
					System.Collections.Generic.Dictionary<string, int> entriesLookUp = new System.Collections.Generic.Dictionary<string, int>(64);
					foreach (Explorer.Node item in target)
					{
						Extract(item, oDB, entriesLookUp);
					}

					if (CheckForAbort())
						return;

					oLogItem.Information = "Generating the report...";
					oLogItem.Details += oLogItem.Information + System.Environment.NewLine;
					Generate(target, oDB);
				}

				oLogItem.Status = ActionOperationStatus.Completed;
			}
			catch (ReportWarningException exception_warning)
			{
				if (oLogItem != null)
				{
					oLogItem.Information = exception_warning.Message;
					oLogItem.Details += exception_warning.Message;
					oLogItem.Status = ActionOperationStatus.CompletedWithWarnings;
				}
			}
			catch (ReportActionException)
			{
				oLogItem.Status = ActionOperationStatus.CompletedWithErrors;
			}
			catch (Exception exception)
			{
				if (oLogItem != null)
				{
					oLogItem.Information = exception.Message;
					oLogItem.Details += exception.Message + ": " + exception.StackTrace + System.Environment.NewLine;
					oLogItem.Status = ActionOperationStatus.CompletedWithErrors;
				}
				throw exception;
			}
			finally
			{
				if (oLogItem != null)
				{
					//delete the temp file
					if (System.IO.File.Exists(oLogItem.Target))
						System.IO.File.Delete(oLogItem.Target);

					FireOperationFinished(oLogItem);
				}
			}
		}

		private void Extract(object source, Data.DatabaseCeTable target, System.Collections.Generic.Dictionary<string, int> entriesLookUp)
		{
			if (CheckForAbort())
				return;

			if (source == null || target == null)
				return;

			// is the source scoped
			ReportScopeAttribute scope = null;
			object[] attributes = this.GetType().GetCustomAttributes(typeof(ReportScopeAttribute), true);
			if (attributes != null && attributes.Length > 0)
				scope = (ReportScopeAttribute)attributes[0];
			else
				scope = new ReportScopeAttribute(true, true, true, true, true);

			if (!scope.AppliesTo(source))
				return;

			// Only process nodes of a scope only once for a given scope instance.
			// This will prevent node being duplicated on resulting import report. 
			// The rationale for allowing nodes to be processed per scope is because we can have multiple
			// report actions being selected all with their own custom scopes. Hence we want reports to be
			// run on both Connection and Folder scopes even if those values are being included within more
			// inclusive scopes.
			LogItem log = null;
			try
			{
				if (source is Explorer.Node)
				{
					if (entriesLookUp != null)
					{
						string path = (source as Explorer.Node).Path;
						if (source is Explorer.ListItemVersion)
						{
							path = path + "/" + ((Explorer.ListItemVersion)source).VersionString;
						}
						if (entriesLookUp.ContainsKey(path))
							return;
						entriesLookUp[path] = 1;
					}
				}

				Data.DatabaseCeRow row = target.NewRowWithAttribute<ReportPropertyAttribute>(source);
				if (source is Explorer.Node)
				{
					Explorer.Node node = source as Explorer.Node;
					row.RowName = node.Name;

					if (node is Explorer.Connection || node is Explorer.Folder)
					{
						log = new LogItem("Data Extraction", node.DisplayName, node.DisplayUrl, "", ActionOperationStatus.Running);
						FireOperationStarted(log);
					}
				}

				row.Commit();

				if (source is Explorer.Node)
				{
					Explorer.Node node = source as Explorer.Node;
					if (scope.IncludeChildren && node.Children != null)
					{
						if (log != null)
						{
							log.Information = "Crawling child nodes...";
							log.Details += log.Information + System.Environment.NewLine;
						}
						foreach (Explorer.Node child in node.Children)
						{
							if (CheckForAbort())
								return;

							try
							{
								Extract(child, target, entriesLookUp);
							}
							catch (System.Exception ex)
							{
								#region Log ErrorDetails
								LogItem oLogMessageRetrieve = new LogItem("Data Extraction", child.Name, child.Url, null, ActionOperationStatus.CompletedWithErrors);
								FireOperationStarted(oLogMessageRetrieve);
								string message = string.Format("An exception occur while extracting item '{0}' whose Parent item is '{1}' and Parent item Url is '{2}'", child.Name, child.Parent.Name, child.Parent.Url);
								oLogMessageRetrieve.Information = string.Format("{0}.Exception : {1}", message, ex.Message);
								oLogMessageRetrieve.Details = string.Format("{0} : {1}", ex.Message, ex.StackTrace);
								FireOperationFinished(oLogMessageRetrieve);
								#endregion Log ErrorDetails
							}
						}
					}
				}

				if (source is Explorer.Folder)
				{
					Explorer.Folder folder = source as Explorer.Folder;
					if (scope.IncludeItems && folder.GetItems() != null)
					{
						if (log != null)
						{
							log.Information = "Crawling list items...";
							log.Details += log.Information + System.Environment.NewLine;
						}
						foreach (Explorer.ListItem item in folder.GetItems())
						{
							if (CheckForAbort())
								return;

							try
							{
								Extract(item, target, entriesLookUp);
							}
							catch (System.Exception ex)
							{
								#region Log ErrorDetails
								LogItem oLogMessageRetrieve = new LogItem("Data Extraction", item.Name, item.Url, null, ActionOperationStatus.CompletedWithErrors);
								FireOperationStarted(oLogMessageRetrieve);
								string message = string.Format("An exception occur while extracting item '{0}' whose Parent item is '{1}' and Parent item Url is '{2}'", item.Name, item.Parent.Name, item.Parent.Url);
								oLogMessageRetrieve.Information = string.Format("{0}.Exception : {1}", message, ex.Message);
								oLogMessageRetrieve.Details = string.Format("{0} : {1}", ex.Message, ex.StackTrace);
								FireOperationFinished(oLogMessageRetrieve);
								#endregion Log ErrorDetails
							}
						}
					}
				}

				if (source is Explorer.ListItem)
				{
					Explorer.ListItem item = source as Explorer.ListItem;
					if (scope.IncludeVersions && item.VersionHistory != null)
					{
						if (log != null)
						{
							log.Information = "Crawling item versions...";
							log.Details += log.Information + System.Environment.NewLine;
						}
						foreach (Explorer.ListItemVersion version in item.VersionHistory)
						{
							if (CheckForAbort())
								return;

							ReportScopeAttribute oldScope = scope;
							scope = new ReportScopeAttribute(true, true, true, true, false, false);
							try
							{
								Extract(version, target, entriesLookUp);
							}
							catch (System.Exception ex)
							{
								#region Log ErrorDetails
								LogItem oLogMessageRetrieve = new LogItem("Data Extraction", version.Name, version.Url, null, ActionOperationStatus.CompletedWithErrors);
								FireOperationStarted(oLogMessageRetrieve);
								string message = string.Format("An exception occur while extracting item '{0}' whose Parent item is '{1}' and Parent item Url is '{2}'", version.Name, version.Parent.Name, version.Parent.Url);
								oLogMessageRetrieve.Information = string.Format("{0}.Exception : {1}", message, ex.Message);
								oLogMessageRetrieve.Details = string.Format("{0} : {1}", ex.Message, ex.StackTrace);
								FireOperationFinished(oLogMessageRetrieve);
								#endregion Log ErrorDetails
							}
							scope = oldScope;
						}
					}
				}

				if (log != null)
				{
					log.Information = "Extracting custom properties...";
					log.Details += log.Information + System.Environment.NewLine;
				}

				RunExtract(source, row);

				if (log != null)
				{
					log.Status = ActionOperationStatus.Completed;
				}
			}

			catch (ReportActionException exception)
			{
				if (log != null)
				{
					//Prepare LogMessage on Status changed
					Explorer.Node oNodeOnStateChanged = source as Explorer.Node;
					string sNodeNameOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Name : string.Empty;
					string sNodeUrlOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Url : string.Empty;
					string sNodeParentNameOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Parent.Name : string.Empty;
					string sNodeParentUrlOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Parent.Url : string.Empty;
					string sLogMessageOnStateChanged = string.Format("An exception occur while extracting item '{0}' whose Parent item is '{1}' and Parent item Url is '{2}'", sNodeNameOnStateChanged, sNodeParentNameOnStateChanged, sNodeParentUrlOnStateChanged);
					log.Status = ActionOperationStatus.CompletedWithErrors;
					log.Information = string.Format("{0}.Exception : {1}", sLogMessageOnStateChanged, exception.Message);
					log.Details += exception.Message + ": " + exception.StackTrace + System.Environment.NewLine;
				}
			}
			catch (Exception exception)
			{
				if (log != null)
				{
					//Prepare LogMessage on Status changed
					Explorer.Node oNodeOnStateChanged = source as Explorer.Node;
					string sNodeNameOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Name : string.Empty;
					string sNodeUrlOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Url : string.Empty;
					string sNodeParentNameOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Parent.Name : string.Empty;
					string sNodeParentUrlOnStateChanged = (oNodeOnStateChanged != null) ? oNodeOnStateChanged.Parent.Url : string.Empty;
					string sLogMessageOnStateChanged = string.Format("An exception occur while extracting item '{0}' whose Parent item is '{1}' and Parent item Url is '{2}'", sNodeNameOnStateChanged, sNodeParentNameOnStateChanged, sNodeParentUrlOnStateChanged);
					log.Information = string.Format("{0}.Exception : {1}", sLogMessageOnStateChanged, exception.Message);
					log.Details += exception.Message + ": " + exception.StackTrace + System.Environment.NewLine;
					log.Status = ActionOperationStatus.CompletedWithErrors;
				}
			}
			finally
			{
				if (log != null)
				{
					FireOperationFinished(log);
				}
				if (source is IDisposable)
				{
					if (source is Explorer.ExplorerNode)
						(source as Explorer.ExplorerNode).Dispose(false);
					else
						(source as IDisposable).Dispose();
				}
			}
		}

		protected virtual void RunExtract(object source, Data.DatabaseCeRow target)
		{
		}

		/// <summary>
		/// Generates the report document and records its path on the table.
		/// </summary>
		/// <param name="source">The nodes the report is generated for.</param>
		/// <param name="target">The table holding the extracted data.</param>
		public void Generate(Brabefen.Actions.IXMLAbleList source, Data.DatabaseCeTable target)
		{
			LogItem oLogItem = null;
			try
			{
				oLogItem = new LogItem("Report Generation", this.ReportName, "", "", ActionOperationStatus.Running);
				FireOperationStarted(oLogItem);

				oLogItem.Information = "Generating report...";
				oLogItem.Details += oLogItem.Information + System.Environment.NewLine;
				using (Office.OfficeDocPackage report = new Office.OfficeDocPackage(this))
				{
					oLogItem.Target = RunGenerate(source, target, report);
					Data.DatabaseCeProperty property = target.NewProperty();
					property.PropertyName = GeneratedReportPathPropertyName;
					property.PropertyType = typeof(String).ToString();
					property.PropertyValue = oLogItem.Target;
					property.Insert();
					property.Commit();
				}
				FireTargetLinkChanged(oLogItem.Target);

				oLogItem.Status = ActionOperationStatus.Completed;
			}
			catch (ReportWarningException exception_warning)
			{
				if (oLogItem != null)
				{
					oLogItem.Information = exception_warning.Message;
					oLogItem.Details += exception_warning.Message;
					oLogItem.Status = ActionOperationStatus.CompletedWithWarnings;
				}
				throw exception_warning;
			}
			catch (ReportActionException exception)
			{
				if (oLogItem != null)
				{
					oLogItem.Status = ActionOperationStatus.CompletedWithErrors;
				}
				throw exception;
			}
			catch (Exception exception)
			{
				if (oLogItem != null)
				{
					oLogItem.Information = exception.Message;
					oLogItem.Details += exception.Message + ": " + exception.StackTrace;
					oLogItem.Status = ActionOperationStatus.CompletedWithErrors;
				}
				throw new ReportActionException();
			}
			finally
			{
				if (oLogItem != null)
				{
					// complete the log item
					FireOperationFinished(oLogItem);
				}
			}
		}
	}

	/// <summary>
	/// Report action with typed report options.
	/// </summary>
	/// <typeparam name="T">The report options type.</typeparam>
	public abstract class ReportAction<T> : ReportAction where T : ReportOptions
	{
		protected T m_options = default(T);

		public override Brabefen.Actions.ActionOptions Options
		{
			get { return this.ReportOptions as Brabefen.Actions.ActionOptions; }
			set
			{
				if (value != null && value is T)
				{
					object oValue = value;
					this.ReportOptions = (T)oValue;
				}
			}
		}

		///<summary>
		///</summary>
		public T ReportOptions
		{
			get
			{
				try
				{
					if (object.Equals(default(T), m_options))
					{
						try
						{
							m_options = Activator.CreateInstance<T>();
						}
						catch
						{
							// Check the parameterized constructors and call and instantiate a new options object
							// Note that we instantiate default values
							System.Reflection.ConstructorInfo[] constructors = typeof(T).GetConstructors();
							if (constructors.Length > 0)
							{
								// instantiate the object asuming the first constructor was created for UI binding
								System.Reflection.ConstructorInfo constructorInfo = constructors[0];
								System.Collections.Generic.List<object> parameters = new System.Collections.Generic.List<object>();
								foreach (System.Reflection.ParameterInfo paramInfo in constructorInfo.GetParameters())
								{
									bool noDefault = paramInfo.DefaultValue is DBNull || paramInfo.DefaultValue is System.Reflection.Missing;
									parameters.Add(!noDefault ? paramInfo.DefaultValue : (paramInfo.ParameterType.IsValueType ? Activator.CreateInstance(paramInfo.ParameterType) : null));
								}
								m_options = (T)Activator.CreateInstance(typeof(T), parameters.ToArray());
							}
						}
					}
					return m_options;
				}
				catch (Exception)
				{
					return default(T);
				}
			}
			set
			{
				try
				{
					if (value != null && value != null)
					{
						m_options = (T)value;
						FireOptionsChanged();
					}
				}
				catch (Exception)
				{
					// sink
				}
			}
		}
	}
	
	/// <summary>
	/// Exception used to signal that the report action failed.
	/// </summary>
	public sealed class ReportActionException : Exception
	{
		public ReportActionException() : base() { }
	}

	/// <summary>
	/// Exception used to warn the user the report action completed with errors.
	/// </summary>
	public class ReportWarningException : Exception
	{
		public ReportWarningException(string message) : base(message) { }
	}
	#endregion Data
}
