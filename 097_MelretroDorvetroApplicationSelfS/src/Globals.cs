/*
 * Gathers shared constants and helpers for self-service recovery: MIME lookup for downloads, query
 * and token strings, serialization to strings, and management of the site collection's
 * recovery-user list. The list and feature helpers pick list titles, field names and the feature
 * ID by the site's compatibility level, using the 2013 variants when it equals 15.
 * GetSelfServiceRecoveryDelegations reads the list under the system account, and
 * IsSelfServiceRecoveryUser checks a user against that read. UpdateSelfServiceRecoveryDelegations
 * compares a new set with that read and deletes or adds only the entries that differ. The
 * serialization helpers, the delegation read and the user check turn any exception into null or
 * false instead of throwing.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Serialization;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
  public static class Globals
  {
    #region Constants
    public const string CONTENT_DISPOSITION_HEADER = "Content-Disposition";
    public const string CONTENT_DISPOSITION_VALUE = "Attachment; Filename=\"{0}\"";
    public const string CONTENT_LENGTH_HEADER = "Content-Length";
    public const string CONTENT_TYPE_VALUE_DEFAULT = "application/octet-stream";
    /// <summary>
    /// Keys are lowercase extensions with the leading dot, matching the lowercased output of
    /// Path.GetExtension in GetContentType; extensions not listed fall back to
    /// CONTENT_TYPE_VALUE_DEFAULT.
    /// </summary>
    public static readonly Dictionary<String, String> CONTENT_TYPE_VALUE_MAP = new Dictionary<String, String>()
    {
      { ".accdb",  "application/x-msaccess" },
      { ".accde",  "application/x-msaccess" },
      { ".accdr",  "application/x-msaccess" },
      { ".accdt",  "application/x-msaccess" },
      { ".asf",    "video/x-ms-asf" },
      { ".asp",    "text/asp" },
      { ".avi",    "video/avi" },
      { ".bmp",    "image/bmp" },
      { ".csv",    "application/vnd.ms-excel" },
      { ".doc",    "application/ms-word" },
      { ".docm",   "application/ms-word" },
      { ".docx",   "application/ms-word" },
      { ".dotm",   "application/ms-word" },
      { ".dotx",   "application/ms-word" },
      { ".dwg",    "image/vnd.dwg" },
      { ".fdf",    "application/vnd.fdf" },
      { ".gif",    "image/gif" },
      { ".htm",    "text/HTML" },
      { ".html",   "text/HTML" },
      { ".jpeg",   "image/jpeg" },
      { ".jpg",    "image/jpeg" },
      { ".log",    "text/HTML" },
      { ".mdb",    "application/x-msaccess" },
      { ".mht",    "vnd.ms-excel" },
      { ".mhtml",  "vnd.ms-excel" },
      { ".mp3",    "audio/mpeg" },
      { ".mp4",    "video/mp4" },
      { ".mpeg",   "video/mpeg" },
      { ".mpg",    "video/mpeg" },
      { ".msg",    "application/msoutlook" },
      { ".pdf",    "application/pdf" },
      { ".png",    "image/png" },
      { ".ppt",    "application/vnd.ms-powerpoint" },
      { ".potm",   "application/vnd.ms-powerpoint" },
      { ".potx",   "application/vnd.ms-powerpoint" },
      { ".ppam",   "application/vnd.ms-powerpoint" },
      { ".pptm",   "application/vnd.ms-powerpoint" },
      { ".ppsm",   "application/vnd.ms-powerpoint" },
      { ".ppsx",   "application/vnd.ms-powerpoint" },
      { ".pptx",   "application/vnd.ms-powerpoint" },
      { ".rar",    "application/x-rar-compressed" },
      { ".rev",    "application/x-rar-compressed" },
      { ".rtf",    "application/rtf" },
      { ".sdxl",   "application/xml" },
      { ".tar",    "application/x-tar" },
      { ".tif",    "image/tiff" },
      { ".tiff",   "image/tiff" },
      { ".txt",    "text/plain" },
      { ".xdp",    "application/vnd.adobe.xdp+xml" },
      { ".xht",    "application/xhtml+xml" },
      { ".xhtml",  "application/xhtml+xml" },
      { ".xlam",   "application/vnd.ms-excel" },
      { ".xls",    "application/vnd.ms-excel" },
      { ".xlsb",   "application/vnd.ms-excel" },
      { ".xlsm",   "application/vnd.ms-excel" },
      { ".xlsx",   "application/vnd.ms-excel" },
      { ".xltm",   "application/vnd.ms-excel" },
      { ".xltx",   "application/vnd.ms-excel" },
      { ".xml",    "application/xml" },
      { ".xul",    "application/vnd.mozilla.xul+xml" },
      { ".wav",    "audio/wav" },
      { ".wmv",    "video/x-ms-wmv" },
      { ".zip",    "application/zip" }
    };
    public static readonly DateTime DATETIME_ALL_RESULTS_START = new DateTime(2000, 1, 1);
    public static readonly Dictionary<String, String> ERROR_FILES_AND_TITLES = new Dictionary<String, String>()
        {
            { "err_crash_01.png", "CRUNCH! That wasn't supposed to happen ..." },
            { "err_crash_02.png", "CRUNCH! That wasn't supposed to happen ..." },
            { "err_crash_03.png", "Well, that's an unexpected twist ..." },
            { "err_crash_04.png", "Looks like things came crashing down a bit ..." },
            { "err_crash_05.png", "It seems we've hit a bit of a wall ..." },
            { "err_crash_06.png", "Things hit the ground pretty hard ..." },
            { "err_crash_07.png", "That one just sort of plowed into us ..." },
            { "err_crash_08.png", "Whoa, what a wipe-out ..." },
            { "err_crash_09.png", "That turn wasn't at all expected ..." },
            { "err_crash_10.png", "Everything sort of went to pieces there ..." }
        };
    /// <summary>
    /// This feature definition is checked on sites whose compatibility level is not 15. The next ID
    /// is used when the level is 15, as chosen in IsFeatureActiveOnCurrentSiteCollection.
    /// </summary>
    public static readonly Guid RECOVERY_FEATURE_ID = new Guid("ab15b0c9-3ce5-4b02-a099-cfd028f3c2ef");
    public static readonly Guid RECOVERY_FEATURE_ID_2013 = new Guid("cd299ab3-21b8-44b4-9b6f-bb6b8da10388");
    public static readonly String[] RECOVERY_DATE_RANGE_SELECTIONS = {
      "Show me results since the start of today",
      "Show me results from within the last 7 days",
      "Show me results from within the last 14 days",
      "Show me results from within the last 30 days",
      "Show me all results"
    };
    /// <summary>
    /// Each recovery-user list field has a plain and a 2013 internal name.
    /// UpdateSelfServiceRecoveryDelegations writes the 2013 pair on compatibility-level-15 sites
    /// and the plain pair otherwise.
    /// </summary>
    public const String RECOVERY_USER_LIST_FIELD_GRANTER = "SPbuSelfServiceGranter";
    public const String RECOVERY_USER_LIST_FIELD_GRANTER_2013= "SPbuSelfServiceGranter2013";
    public const String RECOVERY_USER_LIST_FIELD_TITLE = "Title";
    public const String RECOVERY_USER_LIST_FIELD_USER = "SPbuSelfServiceUser";
    public const String RECOVERY_USER_LIST_FIELD_USER_2013 = "SPbuSelfServiceUser2013";
    public const String RECOVERY_USER_LIST_TITLE = "Brabefen SharePoint Backup Self-Service Recovery Users";
	public const String RECOVERY_USER_LIST_TITLE_2013 = "Brabefen SharePoint Backup Self-Service Recovery Users 2013";
    /// <summary>
    /// These older list titles are recognised by findAndUpdatePermissionList and mapped onto
    /// RECOVERY_USER_LIST_TITLE and RECOVERY_USER_LIST_TITLE_2013 respectively.
    /// </summary>
    public const String DEPRECATED_USER_LIST_TITLE = "Melretro SharePoint Backup Self-Service Recovery Users";
    public const String DEPRECATED_USER_LIST_TITLE_2013 = "Melretro SharePoint Backup Self-Service Recovery Users 2013";
    public const String RECOVERY_SEARCH_COMMAND_NAME = "SearchDownload";
    public const String DOWNLOAD_ID_BACKUP_DATE_TIME = "BackupSetDateTime";
    public const String DOWNLOAD_ID_HYPERLINK = "DownloadLink";
    public const String DOWNLOAD_ID_ITEM_NAME = "ItemName";
    public const String DOWNLOAD_ID_ITEM_PARENT_PATH = "ItemParentPath";
    /// <summary>
    /// Together with the separators below, these fit into query strings of the form
    /// ?StartDate=value&amp;EndDate=value.
    /// </summary>
    public const String DOWNLOAD_QUERY_KEY_VALUE_FORMAT = "{0}={1}";
    public const String DOWNLOAD_QUERY_KEY_VALUE_SEPARATOR = "&";
    public const String DOWNLOAD_QUERY_PARAM_END_DATE = "EndDate";
    public const String DOWNLOAD_QUERY_PARAM_START_DATE = "StartDate";
    public const String DOWNLOAD_QUERY_STRING_SEPARATOR = "?";
    public const String JQUERY_LIBRARY_LAYOUTS_RELATIVE_URL = "SPbu/jquery-1.7.1.min.js";
    public const String JQUERY_SIMPLEMODAL_LAYOUTS_RELATIVE_URL = "SPbu/jquery.simplemodal.1.4.2.min.js";
    public const String JQUERY_SSR_UI_SCRIPT_LAYOUTS_RELATIVE_URL = "SPbu/SelfServiceRecoveryPageUIControlScript.js";
    /// <summary>
    /// Joins and splits the node IDs in BackupTreeNodeInfo's compact serial string.
    /// </summary>
    public const String SERIAL_DELIMITER_1 = "_";
    public const String SERIAL_DELIMITER_2 = "|";
    public const String SITEMAP_ADDITIONS_FILE = "layouts.sitemap.MelretroSelfServiceRecovery.xml";
	public const String SP_PAGE_SITE_SETTINGS = "settings.aspx";
	public const String SP_ROLE_FULL_CONTROL = "Full Control";
	public const String SP_DELIMITER_PEOPLE_PICKER_USER = ",";
    public const String THREADABORT_TOKEN_ERROR_GRADIENT_URL = "[[ERROR_GRADIENT_URL]]";
    public const String THREADABORT_TOKEN_ERROR_IMAGE_URL = "[[ERROR_IMAGE_URL]]";
    public const String THREADABORT_TOKEN_ERROR_MESSAGE = "[[ERROR_MESSAGE]]";
    public const String THREADABORT_TOKEN_ERROR_TITLE = "[[ERROR_TITLE]]";
    public const String THREADABORT_TOKEN_EXCEPTION_DETAIL = "[[EXCEPTION_DETAIL]]";
    public const String THREADABORT_TOKEN_LOG_MARKER = "[[LOG_MARKER]]";
    public const String THREADABORT_TOKEN_PAGE_TITLE = "[[PAGE_TITLE]]";
    public const String URL_PATH_DELIMITER = "/";
    #endregion //Constants

    #region Methods
    /// <summary>
    /// Walks the lists in collection order and returns the first whose title is a current or
    /// deprecated recovery-user title. A deprecated title is first mapped to its current
    /// counterpart: the plain one to RECOVERY_USER_LIST_TITLE and the 2013 one to
    /// RECOVERY_USER_LIST_TITLE_2013. The default branch skips lists with any other title. If none
    /// matches, a plain Exception carrying notFoundMessage is thrown, so callers never get null.
    /// </summary>
    public static SPList findAndUpdatePermissionList(SPListCollection collectionList, string notFoundMessage)
    {
      String LIST_REPLACEMENT = "";
      foreach(SPList list in collectionList)
      {
        switch (list.Title)
        {
          case DEPRECATED_USER_LIST_TITLE:
            LIST_REPLACEMENT = RECOVERY_USER_LIST_TITLE;
            break;
          case DEPRECATED_USER_LIST_TITLE_2013:
            LIST_REPLACEMENT = RECOVERY_USER_LIST_TITLE_2013;
            break;
          case RECOVERY_USER_LIST_TITLE_2013:
            return list;
          case RECOVERY_USER_LIST_TITLE:
            return list;
          default:
            continue;
        }
        //This should update an older list to the new list name
        list.Title = LIST_REPLACEMENT;
        return list;
      }
      throw new Exception(notFoundMessage);
    }
    /// <summary>
    /// Prefixes file with the site-relative layouts folder, "~site/_layouts/" by default. When
    /// SPUtility.IsCompatibilityLevel15Up is true, the folder comes from
    /// SPUtility.LAYOUTS_LATESTVERSION instead. For JQUERY_SSR_UI_SCRIPT_LAYOUTS_RELATIVE_URL the
    /// default result is "~site/_layouts/SPbu/SelfServiceRecoveryPageUIControlScript.js".
    /// </summary>
    public static String GetRelativePath(String file)
		{
			String path = "~site/_layouts/" + file;
			if (SPUtility.IsCompatibilityLevel15Up) 
			{
				path = "~site" + SPUtility.LAYOUTS_LATESTVERSION + file;
			}
			return path;
		}
    /// <summary>
    /// Reverses BinarySerializeToString by Base64-decoding the text and deserializing the bytes
    /// with BinaryFormatter. Null input, malformed Base64 and unreadable data all yield null, and
    /// callers must cast a successful result themselves.
    /// </summary>
    public static object BinaryDeserializeFromString(String serialObject)
    {
      Object resultObj = null;

      try
      {
        var ms = new MemoryStream(Convert.FromBase64String(serialObject));
        var binFormatter = new BinaryFormatter();

        resultObj = binFormatter.Deserialize(ms);
      }
      catch
      {
        resultObj = null;
      }

      return resultObj;
    }

    /// <summary>
    /// Serializes targetData with BinaryFormatter and returns the bytes as Base64 text. Types such
    /// as BackupTreeNodeInfo and DateRangeFilter qualify because they are marked [Serializable];
    /// any failure returns null.
    /// </summary>
    public static String BinarySerializeToString(Object targetData)
    {
      String resultString = null;

      try
      {
        var ms = new MemoryStream();
        var binFormatter = new BinaryFormatter();

        binFormatter.Serialize(ms, targetData);

        resultString = Convert.ToBase64String(ms.ToArray());
      }
      catch
      {
        resultString = null;
      }

      return resultString;
    }

    /// <summary>
    /// Returns CONTENT_TYPE_VALUE_DEFAULT for a null or blank name, a name without an extension, or
    /// an extension missing from the map. A miss in the Where lookup yields a default KeyValuePair
    /// whose Value is null, and the IsNullOrEmpty check turns that into the default. For example,
    /// "Report.PDF" gives ".pdf" and then "application/pdf", while "notes" has no extension and
    /// gives "application/octet-stream".
    /// </summary>
    public static String GetContentType(String filename)
    {
      String result = CONTENT_TYPE_VALUE_DEFAULT;

      if (!String.IsNullOrEmpty(filename) && filename.Trim().Length > 0)
      {
        String fileExtension = Path.GetExtension(filename);

        if (fileExtension.Trim().Length > 0)
        {
          fileExtension = fileExtension.Trim().ToLower();

          var mime = Globals.CONTENT_TYPE_VALUE_MAP.Where(ctm => ctm.Key == fileExtension).FirstOrDefault().Value;

          if (!String.IsNullOrEmpty(mime))
          {
            result = mime;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Reads every item of the recovery-user list as the site's system account, so the read does
    /// not depend on the calling user's rights to the list. A new SPSite is opened with the system
    /// account's token and disposed by the using block, and the list title is chosen by
    /// compatibility level 15. Any failure, such as a missing list, yields null rather than an
    /// empty list, and callers must allow for that.
    /// </summary>
    public static List<RecoveryUserListItem> GetSelfServiceRecoveryDelegations(SPSite targetSite)
    {
      var delegations = new List<RecoveryUserListItem>();

      try
      {
        var sspUser = targetSite.SystemAccount;

        using (var sspSite = new SPSite(targetSite.ID, sspUser.UserToken))
        {
          SPList userList;
          if (sspSite.CompatibilityLevel == 15)
          { 
            userList = sspSite.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE_2013];
          }
          else 
          {
            userList = sspSite.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE];
          }
          foreach (SPListItem listItem in userList.Items)
          {
            var rd = new RecoveryUserListItem(listItem);
            delegations.Add(rd);
          }
        }
      }
      catch
      {
        delegations = null;
      }

      return delegations;
    }

    /// <summary>
    /// Returns false for a null site. Otherwise it scans the activated site-collection features for
    /// the recovery feature ID that matches the site's compatibility level, stopping at the first
    /// hit. Exceptions from the SharePoint calls are not caught here.
    /// </summary>
    public static bool IsFeatureActiveOnCurrentSiteCollection(SPSite targetSite)
    {
      var result = false;

      if (targetSite != null)
      {
        foreach (SPFeature feature in targetSite.Features)
        {
          var featureGUID = Globals.RECOVERY_FEATURE_ID;
          if (targetSite.CompatibilityLevel == 15)
          {
            featureGUID = Globals.RECOVERY_FEATURE_ID_2013;
          }
          if (feature.DefinitionId == featureGUID)
          {
            result = true;
            break;
          }
        }
      }

      return result;
    }

    public static bool IsSelfServiceRecoveryUser(SPUser targetUser, SPSite targetSite)
    {
      var result = false;

      try
      {
        if (targetUser.IsSiteAdmin)
        {
          result = true;
        }
        else
        {
          var delegations = Globals.GetSelfServiceRecoveryDelegations(targetSite);
          var userLogin = targetUser.LoginName.ToLower();

          if (delegations.Where(rd => rd.RecoveryUser.LoginName.ToLower() == userLogin).Count() > 0)
          {
            result = true;
          }
        }
      }
      catch
      {
        result = false;
      }

      return result;
    }

    /// <summary>
    /// Brings the list in line with newDelegations by computing two differences with List.Contains,
    /// which relies on RecoveryUserListItem's equality. added holds new entries that are not in the
    /// current list, and deleted holds current entries that are not in the new set; entries in both
    /// are left untouched. For example, current {A, B} and new {B, C} delete A and add C. Writes
    /// run as the system account with AllowUnsafeUpdates switched on and then off again, and this
    /// method does not catch exceptions.
    /// </summary>
    public static void UpdateSelfServiceRecoveryDelegations(SPSite targetSite, List<RecoveryUserListItem> newDelegations)
    {
      var added = new List<RecoveryUserListItem>();
      var deleted = new List<RecoveryUserListItem>();
      var oldDelegations = Globals.GetSelfServiceRecoveryDelegations(targetSite);

      foreach (var delegation in newDelegations)
      {
        if (!oldDelegations.Contains(delegation))
        {
          added.Add(delegation);
        }
      }

      foreach (var delegation in oldDelegations)
      {
        if (!newDelegations.Contains(delegation))
        {
          deleted.Add(delegation);
        }
      }

      var sspUser = targetSite.SystemAccount;

      using (var sspSite = new SPSite(targetSite.ID, sspUser.UserToken))
      {
        sspSite.RootWeb.AllowUnsafeUpdates = true;
        SPList userList;
        if (sspSite.CompatibilityLevel == 15)
        {
          userList = sspSite.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE_2013];
        }
        else
        {
          userList = sspSite.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE];
        }
        var items = userList.Items;

        if (deleted.Count > 0)
        {
          // Walks backwards so that deleting an item does not shift the indexes still to be
          // visited. Each existing item is wrapped again so it can be compared with deleted by the
          // same equality.
          for (int i = items.Count - 1; i >= 0; i--)
          {
            var listItem = new RecoveryUserListItem(items[i]);

            if (deleted.Contains(listItem))
            {
              items[i].Delete();
            }
          }
        }

        if (added.Count > 0)
        {
          foreach (var addDelegation in added)
          {
            var newItem = userList.Items.Add();

            // Title gets the current UTC time as text, formatted by the server's current culture.
            newItem[Globals.RECOVERY_USER_LIST_FIELD_TITLE] = DateTime.UtcNow.ToString();
            if (sspSite.CompatibilityLevel == 15)
            {
              newItem[Globals.RECOVERY_USER_LIST_FIELD_USER_2013] = addDelegation.RecoveryUser;
              newItem[Globals.RECOVERY_USER_LIST_FIELD_GRANTER_2013] = addDelegation.RecoveryGranter;
            }
            else
            {
              newItem[Globals.RECOVERY_USER_LIST_FIELD_USER] = addDelegation.RecoveryUser;
              newItem[Globals.RECOVERY_USER_LIST_FIELD_GRANTER] = addDelegation.RecoveryGranter;
            }
            newItem.Update();
          }
        }
        sspSite.RootWeb.AllowUnsafeUpdates = false;
      }
    }

    /// <summary>
    /// Deserializes XML text into an instance of objectType. Any failure, including null input or
    /// XML that does not match the type, returns null, and the caller must cast the result to
    /// objectType.
    /// </summary>
    public static object XmlDeserializeFromString(String serialObject, Type objectType)
    {
      Object resultObj = null;

      try
      {
        var serializer = new XmlSerializer(objectType);
        var reader = new StringReader(serialObject);

        resultObj = serializer.Deserialize(reader);
      }
      catch
      {
        resultObj = null;
      }

      return resultObj;
    }

    /// <summary>
    /// Serializes with the runtime type of targetData, so a derived instance is written as its own
    /// type. A null argument throws inside GetType and comes back as null. Because StringWriter
    /// reports UTF-16, the XML declaration in the result names utf-16.
    /// </summary>
    public static String XmlSerializeToString(Object targetData)
    {
      String resultString = null;

      try
      {
        var serializer = new XmlSerializer(targetData.GetType());
        var sb = new StringBuilder();
        var writer = new StringWriter(sb);

        serializer.Serialize(writer, targetData);

        resultString = sb.ToString();
      }
      catch
      {
        resultString = null;
      }

      return resultString;
    }
    #endregion //Methods
  }
}
