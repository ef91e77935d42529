/*
 * Runs name searches across the Lucene indexes of several backup sets at once and turns each hit
 * into a SearchResult, or only into the list of backup sets that matched. Callers shape raw text
 * with PreProcessSearchQuery first, which splits, escapes and wraps tokens in wildcards, and then
 * call Search or Search_LoadBackupSetOnly. Search sorts the hits by indexed name, then walks each
 * hit's stored parent chain through the Pop helpers and the recursive web, list and folder
 * walkers. The walkers load objects through GetBackupSetObjectHandler, which must be set
 * beforehand, and share ObjectFilter, the buildAllParentIds flag and the parent string passed by
 * reference, which each pop shortens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Util;
using Lucene.Net.Index;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Owns one index reader per backup set through one combined reader, so instances must
    /// be disposed to close them.
    /// </summary>
    public sealed class BackupSetSearcher : IDisposable
    {
        /// <summary>
        /// Upper bound on the hits Lucene returns for one query across all indexes;
        /// maxSearchResults in Search can only trim below this, and reaching this cap alone never
        /// sets SearchLimitExceeded.
        /// </summary>
        private const int MAX_SEARCH_HITS = 10000;

        /// <summary>
        /// The same list whose indexes back the searcher; hits are mapped back to their set through
        /// the backupSetGuid stored field.
        /// </summary>
        private readonly PartialBackupSetList backupSets;
        private readonly IndexSearcher searcher;
        private readonly QueryParser queryParser;
        /// <summary>
        /// Read by the list and web walkers to decide whether folders under a web or list are
        /// followed and whether lists that are not document libraries are dropped.
        /// </summary>
        private SearchObjectFilter m_ObjectFilter;
        /// <summary>
        /// Set by BuildCompleteSearchResult for each document, true when it has no stored
        /// allParentIds; the walkers then also build ParentPath.
        /// </summary>
        private bool buildAllParentIds;

        /// <summary>
        /// Loads an object by guid from a backup set, given the set's guid and root directory;
        /// BuildCompleteSearchResult and BuildAllParentIds fetch every ancestor through it.
        /// </summary>
        public delegate PBSerializedObject GetBackupSetObjectDelegate(Guid backupSetGuid, string backupSetRoot, Guid objectGuid);
        /// <summary>
        /// Must be assigned before Search is called; Dispose clears it.
        /// </summary>
        public GetBackupSetObjectDelegate GetBackupSetObjectHandler;

        // If False, then search is completed and backupSetList contains all search results.  If True, then
        // maximum results is reached, so there may be more results that were not returned in backupSetList.
        private bool m_searchLimitExceeded;

        /// <summary>
        /// Opens one index reader per backup set, in list order, and combines them so
        /// that one query covers every set.
        /// </summary>
        public BackupSetSearcher(PartialBackupSetList backupSets)
        {
            // Checked before any index is opened, so a failure here leaves nothing to close.
            if (backupSets == null || backupSets.Count == 0)
            {
                throw new PBException("Backup set list cannot be null or empty");
            }

            this.backupSets = backupSets;

            var innerSearchers = new IndexReader[backupSets.Count];
            for (int i = 0; i < backupSets.Count; i++)
            {
                PartialBackupSet backupSetVersion = backupSets[i];
                // Each backup set exposes its index as an in-memory Lucene directory; a directory
                // reader only reads.
                innerSearchers[i] = DirectoryReader.Open(backupSetVersion.Index);
            }
            searcher = new IndexSearcher(new MultiReader(innerSearchers));

            // Unqualified terms go to the indexed name field, and the parser and analyzer follow
            // the version 4.8 rules of the Lucene.Net package in use.
            queryParser = new QueryParser(LuceneVersion.LUCENE_48, "name", new StandardAnalyzer(LuceneVersion.LUCENE_48));
            // Needed because PreProcessSearchQuery puts a '*' in front of unquoted tokens, which
            // the parser rejects by default.
            queryParser.AllowLeadingWildcard = true;
        }

        public SearchObjectFilter ObjectFilter
        {
            get { return m_ObjectFilter; }
            set { m_ObjectFilter = value; }
        }

        /// <summary>
        /// Reset at the start of every Search and set only when the maxSearchResults cap is
        /// reached; Search_LoadBackupSetOnly leaves it unchanged.
        /// </summary>
        public bool SearchLimitExceeded
        {
            get { return m_searchLimitExceeded; }
        }

        /// <summary>
        /// For a query with no wildcards, searches backup set indexes for matches against that query string. Searches the names
        /// of all backed up objects. Produces a sorted (by the object name) list of search results.
        /// </summary>
        /// <param name="queryString">Tokens to search for</param>
        /// <param name="username">Name of the requesting user.</param>
        /// <param name="maxSearchResults">Maximum results to return.</param>
        /// <returns>A list of the search results.</returns>
        /// <exception cref="PBException">When QueryString is null or the SearchQuery is malformed</exception>
        public List<SearchResult> Search(string queryString, string username, int maxSearchResults)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                throw new PBException("Search query term cannot be null or empty");
            }

            // Parse the search query
            try
            {
                // The clause limit is a static, process-wide setting; raising it keeps wide
                // wildcard patterns that expand into many boolean clauses from failing.
                BooleanQuery.MaxClauseCount = int.MaxValue; // unlimited. MAX_SEARCH_HITS will limit the search results.
                m_searchLimitExceeded = false;
                Query query = queryParser.Parse(queryString);
                Logger.Instance.Debug(string.Format("Searching backup sets with query: {0}", query));
                // No filter is applied; at most MAX_SEARCH_HITS top-scoring documents come back,
                // while totalHits still counts every match.
                TopDocs results = searcher.Search(query, null, MAX_SEARCH_HITS);
                Logger.Instance.Debug(string.Format("Found {0} hits:", results.TotalHits));

                // Put all the results into a list
                var hits = new List<Document>(results.TotalHits);
                foreach (ScoreDoc scoreDoc in results.ScoreDocs)
                {
#pragma warning disable 612,618
                    // Doc numbers of the combined reader are global across all inner indexes, so the
                    // document is loaded through the combined searcher and not through an inner
                    // reader.
                    Document doc = searcher.Doc(scoreDoc.Doc);
#pragma warning restore 612,618
                    hits.Add(doc);
                }

                // Sort the list of results by document name property; this is NOT the file system name
                hits.Sort(CompareDocumentsByName);

                // Parse the sorted list of search results into objects to return to the client
                int totalResults = 0;

                // Keyed by backup set guid and then by result object id, so each object appears at
                // most once per backup set.
                var hitList = new Dictionary<Guid, Dictionary<Guid, SearchResult>>();

                foreach (Document document in hits)
                {
                    try
                    {
                        Logger.Instance.Debug(string.Format("Result in backup set {0}, Parent IDs: {1}",
                                                  document.Get("backupSetGuid"), document.Get("parentIds")));

                        // A missing or malformed backupSetGuid field throws here and lands in the
                        // catch below, skipping only this hit.
                        var backupSetGuid = new Guid(document.Get("backupSetGuid"));
                        PartialBackupSet backupSet = backupSets[backupSetGuid];

                        // Null means the hit sits under an object that is not selectable, is
                        // hidden or is filtered out; such hits are neither stored nor counted.
                        SearchResult searchResult = BuildCompleteSearchResult(document, backupSet);
                        if (searchResult != null)
                        {
                            if (hitList.ContainsKey(searchResult.BackupSetGuid))
                            {
                                if (hitList[searchResult.BackupSetGuid].ContainsKey(searchResult.SearchResultObjectId))
                                {
                                    // Someone's father is in the list twice. Use the one with more parents in the path.
                                    SearchResult exist = hitList[searchResult.BackupSetGuid][searchResult.SearchResultObjectId];
                                    // Only a PBListItem chain is replaced, and only by a PBFile
                                    // chain; any other duplicate keeps the entry seen first in
                                    // name order.
                                    if(!string.IsNullOrEmpty(exist.ParentIds) 
                                        && exist.ParentIds.Contains("PBListItem") 
                                        && !string.IsNullOrEmpty(searchResult.ParentIds)
                                        && searchResult.ParentIds.Contains("PBFile") )
                                    {
                                        hitList[searchResult.BackupSetGuid][searchResult.SearchResultObjectId] = searchResult;
                                    }
                                }
                                else
                                {
                                    hitList[searchResult.BackupSetGuid].Add(
                                        searchResult.SearchResultObjectId, searchResult);
                                }
                            }
                            else
                            {
                                var objectIdList = new Dictionary<Guid, SearchResult>();
                                objectIdList.Add(searchResult.SearchResultObjectId, searchResult);
                                hitList.Add(searchResult.BackupSetGuid, objectIdList);
                            }

                            // Only results from sets with a BackupSetVersion count toward
                            // maxSearchResults, and a result counts even when it merged into an
                            // existing entry.
                            if (backupSet.BackupSetVersion != null)
                            {
                                totalResults++;

                                // A cap of zero or less turns it off. Example: with
                                // maxSearchResults 50, the fiftieth counted result is stored, the
                                // flag is set and the loop stops, so the remaining hits are never
                                // examined.
                                if (maxSearchResults > 0 && maxSearchResults > 0 && totalResults == maxSearchResults)
                                {
                                    m_searchLimitExceeded = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure for one hit, including a missing GetBackupSetObjectHandler
                        // or an unsupported chain, is only logged at debug level, so a searcher
                        // without a handler returns an empty list rather than throwing.
                        Logger.Instance.Debug(string.Format("Cannot build search result from the backup set because: {0}", ex.Message));
                    }
                }

                var objectList = new List<SearchResult>(hitList.Count);
                foreach (var objectIdList in hitList.Values)
                    foreach (SearchResult result in objectIdList.Values)
                        objectList.Add(result);
                return objectList;
            }
            catch (ParseException pe)
            {
                // Only parse and clause-count errors are wrapped in PBException; Lucene I/O errors
                // and any other exceptions pass through unchanged.
                throw new PBException(SharedResources.Exception_BackupSetSearcher_ParseError, pe);
            }
            catch (BooleanQuery.TooManyClausesException tmc)
            {
                throw new PBException(SharedResources.Exception_BackupSetSearcher_TooManyClauses, tmc);
            }
        }

        /// <summary>
        /// For a query with no wildcards, searches backup set indexes for matches against that query string. Searches the names
        /// of all backed up objects. Produces a sorted (by the object name) list of search results, only loading the backup set header.
        /// </summary>
        /// <param name="queryString">Tokens to search for</param>
        /// <param name="username">Name of the requesting user.</param>
        /// <returns>A list of the search results.</returns>
        /// <exception cref="PBException">When QueryString is null or the SearchQuery is malformed</exception>
        public PartialBackupSetList Search_LoadBackupSetOnly(string queryString, string username)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                throw new PBException("Search query term cannot be null or empty");
            }

            // Guids already added, so each backup set appears once in the returned list, in the
            // order Lucene returned its first hit, which is by score and not by name.
            List<Guid> backupSetIDs = new List<Guid>();
            PartialBackupSetList matchingBackupSets = new PartialBackupSetList();

            // Parse the search query
            try
            {
                // Unlike Search, this neither raises the clause limit nor resets
                // SearchLimitExceeded, and it loads no objects, so GetBackupSetObjectHandler is
                // not needed here.
                Query query = queryParser.Parse(queryString);
                Logger.Instance.Debug(string.Format("Searching for backup sets with a match for query: {0}", query));
                TopDocs results = searcher.Search(query, null, MAX_SEARCH_HITS);
                Logger.Instance.Debug(string.Format("Found {0} hits:", results.TotalHits));

                // Put all the results into a list
                var hits = new List<Document>(results.TotalHits);
                foreach (ScoreDoc scoreDoc in results.ScoreDocs)
                {
#pragma warning disable 612,618
                    Document doc = searcher.Doc(scoreDoc.Doc);
#pragma warning restore 612,618
                    hits.Add(doc);
                }

                // Parse the sorted list of search results into objects to return to the client
                foreach (Document document in hits)
                {
                    try
                    {
                        var backupSetGuid = new Guid(document.Get("backupSetGuid"));

                        if (!backupSetIDs.Contains(backupSetGuid))
                        {
                            backupSetIDs.Add(backupSetGuid);
                            PartialBackupSet backupSet = backupSets[backupSetGuid];
                            matchingBackupSets.Add(backupSet);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A hit without a valid backupSetGuid is skipped, and the remaining hits
                        // are still checked.
                        Logger.Instance.Debug(string.Format("Cannot build search result from the backup set because: {0}", ex.Message));
                    }
                }

                return matchingBackupSets;
            }
            catch (ParseException pe)
            {
                throw new PBException(SharedResources.Exception_BackupSetSearcher_ParseError, pe);
            }
            catch (BooleanQuery.TooManyClausesException tmc)
            {
                throw new PBException(SharedResources.Exception_BackupSetSearcher_TooManyClauses, tmc);
            }
        }

        /// <summary>
        /// Checks if the QueryString is null
        /// </summary>
        /// <param name="searchQuery">SearchQuery</param>
        /// <returns></returns>
        public static bool IsValidQueryString(string searchQuery)
        {
            bool validity = true;
            // Trim runs before any check, so a null argument throws instead of returning false; a
            // string of only whitespace returns false.
            if (searchQuery.Trim().Length < 1)
            {
                validity = false;
            }
            return validity;
        }

        /// <summary>
        /// Modify the search String according to the search stype
        /// 1) Adds wildcad chararcter
        /// 2) Escape special characters
        /// </summary>
        /// <param name="searchQuery">SearchQuery</param>
        /// <returns></returns>
        public static string PreProcessSearchQuery(string searchQuery)
        {
            // Trimming first means an all-whitespace query yields no tokens and the method returns
            // an empty string; any token at all implies a non-empty query, so searchQuery[0] below
            // is in range.
            searchQuery = searchQuery.Trim();

            List<string> queryTokens = SplitQueryIntoTokens(searchQuery);

            for (int i = 0; i < queryTokens.Count; ++i)
            {
                // handle special characters
                string token = HandleSpecialCharacters(queryTokens[i]);

                // Check if wildcard present in the search string at the specified place. If not present then add the wildcard
                // 1. For any search query, with all search options, if the query don't end with a wildcard then add the wildcard at the end
                // This will ensure partial search is covered as we are looking for matching string
                bool begin = (searchQuery[0] == '*');
                // Both flags, and the quote test below, look at the whole trimmed query rather
                // than the token, so they apply to every token alike. Example: "a b*" ends with
                // '*', so neither token gets a trailing '*' but both get a leading one, giving "*a
                // *b*". A query starting with a double quote gives no token any wildcard, even
                // unquoted tokens after the quoted part.
                bool end = searchQuery.EndsWith("*");

                // If search query starts with double quote dont add wild card
                if (searchQuery[0] != '\"')
                {
                    // Example without quotes or asterisks: "annual report" becomes "*annual*
                    // *report*".
                    if (!end)
                    {
                        token += "*";
                    }

                    // 2. For any search query, with all search options, if the query don't start with a wildcard then add the wildcard at the beginning
                    // This will ensure if Begining of the line search is covered as we are looking for matching string
                    if (!begin)
                    {
                        token = "*" + token;
                    }
                }

                queryTokens[i] = token;
            }

            // put the tokens back together
            searchQuery = "";
            // Tokens are rejoined with single spaces, and runs of spaces in the input collapse
            // because the splitter never yields empty tokens.
            foreach (string token in queryTokens)
            {
                if (searchQuery != "")
                    searchQuery += " ";
                searchQuery += token;
            }

            return searchQuery;
        }

        /// <summary>
        /// Handle special characters
        /// OR - :"OR"
        /// AND - :"AND"
        /// || - :\|\|
        /// && - :\&\&
        /// Escape character - To be added in your list it only affect the inner tokens, mentioned in below characters
        /// </summary>
        /// <param name="token">Search Query Token</param>
        /// <returns></returns>
        private static string HandleSpecialCharacters(string token)
        {
            string tempToken = "";

            if (token.Length == 0)
            {
                // No need to return,  Return only if the text contains any special character as code will then be modified accordingly.
                return token;
            }
            // A bare "&&" or "||" would be read by the query parser as an operator, so the symbols
            // are escaped into literal text; upper-case AND and OR are wrapped in quotes so the
            // word itself is searched. These cases match only as the whole token and are
            // case-sensitive.
            if (token == "&&")
            {
                // Return this as user is using the control key combination only.
                return @"\&\&";
            }
            else if (token == "AND")
            {
                // Lucene Query only understand AND as uppercase not lower case this is a special case
                return "\"AND\"";
            }
            else if (token == "||")
            {
                // Return this as user is using this characters only.
                return @"\|\|";
            }
            else if (token == "OR")
            {
                // Lucene Query only understand OR as uppercase not lower case this is a special case
                return "\"OR\"";
            }
            // Search string is within ""
            else if ((token.Length > 1) && ((token[0] == '"') && (token[token.Length - 1] == '"')))
            {
                // A wholly quoted token such as "\"my file\"" is returned without escaping, so
                // special characters inside quotes reach the parser as typed.
                return token;
            }
            else
            {
                // Example: "a:b(1)" becomes "a\:b\(1\)". The character set leaves '*', '?' and '"'
                // unescaped, so wildcards and quotes keep their query meaning.
                for (int i = 0; i < token.Length; ++i)
                {
                    // https://lucene.apache.org/core/old_versioned_docs/versions/3_0_3/queryparsersyntax.html#Special Characters
                    // Escaping special characters is very important for lucene to correctly index the search queries.
                    // If Special characters are not escaped, then these could become commands for lucene indexer, and
                    // indexing could ge wrong.
                    if ("-+-!(){}[]^~:\\".IndexOf((token[i])) != -1)
                    {
                        tempToken += "\\";
                    }
                    tempToken += token[i].ToString();
                }

                return tempToken;
            }
        }

        /// <summary>
        /// We need to split the query on basis of quotations firt
        /// Then we have to split unquoted strings on the basis of spaces and then append the quoted strings in between.
        /// Then we will revalidate the strings to fill it up with wild cards and check for special characters.
        /// </summary>
        /// <param name="query">Search Query</param>
        /// <returns></returns>
        private static List<string> SplitQueryIntoTokens(string query)
        {
            var queryTokens = new List<string>();

            // True between an opening and a closing double quote; spaces inside that span stay in
            // the token.
            bool isQuotedString = false;
            string currentToken = "";

            // Example: foo "bar baz" qux splits into foo, "bar baz" and qux; the quote marks stay
            // in the tokens, and a quote inside a word, as in a"b c", keeps the token running to
            // the closing quote.
            for (int i = 0; i < query.Length; ++i)
            {
                // Not a quoted string and space. so push the string in tokens
                if ((isQuotedString == false) && (query[i] == ' '))
                {
                    // Consecutive spaces reach here with an empty token, so nothing is added, and
                    // an empty pair of quotes is not added either.
                    if (currentToken != "" && currentToken != "\"\"")
                    {
                        queryTokens.Add(currentToken);
                        currentToken = "";
                    }
                }
                else
                {
                    // End Of Quote Found -  If Chat array has " at begin and End
                    if ((isQuotedString == false) && (query[i] == '"'))
                    {
                        isQuotedString = true;
                    }
                    else if ((isQuotedString == true) && (query[i] == '"'))
                    {
                        isQuotedString = false;
                    }

                    currentToken += query[i].ToString();
                }
            }

            // Quotes created dynamically in case of unclosed quote.
            if (isQuotedString)
            {
                // An unclosed quote is closed at the end, so a query of "annual report with no
                // closing quote yields the token "annual report".
                currentToken += '"';
            }

            // Checking unclosed quote condition to avoid "" strings in search engine.
            if (currentToken != "" && currentToken != "\"\"")
            {
                queryTokens.Add(currentToken);
            }
            return queryTokens;
        }

        /// <summary>
        /// Used for sorting search results by search object name.
        /// </summary>
        /// <param name="doc">First document</param>
        /// <param name="otherdoc">Second Document</param>
        /// <returns></returns>
        private static int CompareDocumentsByName(Document doc, Document otherdoc)
        {
            // String.Compare with ignoreCase false is culture-sensitive and case-sensitive; a
            // document without a name field sorts before all named ones, since a null string
            // compares lowest.
            string otherDocName = otherdoc.Get("name");
            string docName = doc.Get("name");
            return String.Compare(docName, otherDocName, false);
        }

        /// <summary>
        /// Starting with an item, traverse its hierarchy until an object that is selected for backup is found. Only traverse
        /// objects based off selected objects in a backup set.
        /// </summary>
        /// <param name="Document">A found document. Based on one of pbObjects in a backup set.</param>
        /// <param name="backupSet">Backup set containing the doucment.</param>
        /// <returns>A SearchResult object if the found document is based of an object that's selected to be backed up. Null if not.</returns>
        private SearchResult BuildCompleteSearchResult(Document document, PartialBackupSet backupSet)
        {
            // Stored fields: parentIds lists the hit's ancestors as Type:guid pairs joined by
            // commas, with the top-level object first; allParentIds and parentPath hold a
            // precomputed chain and path and may be absent.
            var objectId = new Guid(document.Get("objectId"));
            string parentIds = document.Get("parentIds");
            string allParentIds = document.Get("allParentIds");
            string parentPath = document.Get("parentPath");

            // Without a stored allParentIds, the chain is rebuilt from parentIds, and the path
            // starts empty so that the walkers and BuildAllParentIds can fill it.
            buildAllParentIds = string.IsNullOrEmpty(allParentIds);
            if (buildAllParentIds)
            {
                allParentIds = parentIds;
                parentPath = string.Empty;
            }

            // The first pair is the top-level object; its type name is discarded, and its guid
            // loads the object whose type picks the branch below.
            PopParentObjectType(ref parentIds);
            Guid parentObjectId = PopParentObjectId(ref parentIds);

            PBSerializedObject firstParentObject = GetBackupSetObject(backupSet, parentObjectId);

            // parentIds now holds the chain minus its first pair; later pops reassign the local
            // through ref, which does not change the string already passed here.
            var searchResult = new SearchResult(backupSet.BackupSetGuid, firstParentObject, objectId, parentIds);
            if (parentIds == null) //the search object is the root item in the backup set
            {
                //If the search is for an object backing up root
                if (firstParentObject is BackupSetPBWeb && ((BackupSetPBWeb)firstParentObject).IsRootWeb) 
                {
                    // A root web is reported as its site: the result points at the site, with
                    // ParentIds built from the site object's type name and id, and AllParentIds
                    // and ParentPath are left unset.
                    firstParentObject = GetBackupSetObject(backupSet, ((BackupSetPBWeb)firstParentObject).SiteId);
                    if (firstParentObject.SelectedAllowed)
                    {
                        return new SearchResult(backupSet.BackupSetGuid, firstParentObject, firstParentObject.Id,
                                                string.Format("{0}:{1}", firstParentObject.GetType().Name, firstParentObject.Id));
                    }
                    return null;

                }

                // Unselectable webs and sites and hidden lists drop the hit; a top-level object of
                // any other type falls through and is accepted.
                if (firstParentObject is BackupSetPBWeb && !firstParentObject.SelectedAllowed)
                {
                    return null;
                }

                if (firstParentObject is BackupSetPBSite && !firstParentObject.SelectedAllowed)
                {
                    return null;
                }

                if (firstParentObject is BackupSetPBList && ((BackupSetPBList)firstParentObject).Hidden)
                {
                    return null;
                }

                if (buildAllParentIds)
                {
                    BuildAllParentIds(backupSet, firstParentObject, ref allParentIds, ref parentPath);
                }

                searchResult.AllParentIds = allParentIds;
                searchResult.ParentPath = parentPath;

                return searchResult;
            }
            else
            {
                // A site may only be followed by a BackupSetPBSite pair, and the result is then
                // returned without AllParentIds or ParentPath; any other type throws, which Search
                // catches and logs, dropping the hit.
                if (firstParentObject is BackupSetPBSite)
                {
                    if (firstParentObject.SelectedAllowed)
                    {
                        string parentObjectType = PopParentObjectType(ref parentIds);

                        if (parentObjectType.Equals("BackupSetPBSite"))
                        {
                            return searchResult;
                        }

                        throw new PBException("A BackupSetPBSite object cannot have child web objects");
                    }

                    return null;
                }

                if (firstParentObject is BackupSetPBWeb)
                {
                    if (!firstParentObject.SelectedAllowed)
                    {
                        return null;
                    }

                    var web = (BackupSetPBWeb)firstParentObject;
                    // The web walk consumes the rest of the chain; false means the chain ends at
                    // the web's root folder or, under a filter other than eSearchAll, continues
                    // past it.
                    if (BuildSearchResultRecurseWeb(web, ref parentIds, ref parentPath))
                    {
                        if (buildAllParentIds)
                        {
                            // A root web's name is left out because BuildAllParentIds adds the
                            // site's name in its place.
                            if (!web.IsRootWeb)
                                AddToParentPath(web.Name, ref parentPath);
                            BuildAllParentIds(backupSet, web, ref allParentIds, ref parentPath);
                        }

                        searchResult.AllParentIds = allParentIds;
                        searchResult.ParentPath = parentPath;
                        return searchResult;
                    }

                    return null;
                }

                if (firstParentObject is BackupSetPBList)
                {
                    var list = (BackupSetPBList)firstParentObject;
                    if (list.Hidden)
                    {
                        return null;
                    }

                    // When backup Filter set to root folders and sub folders Only, search on document libraries 
                    // not based on their root folder belonging to a selection in the backup set in folders causing null exception.
                    // Fix - Based on the ObjectFilterType search only on selections
                    // If ObjectFilterType is document library then ignore all list except for document library or else search will 
                    // fail on these results as the parentId structure do not match to ancestor structure of the searched results.
                    if (ObjectFilter == SearchObjectFilter.eSearchDocumentLibraryItemsOnly)
                    {
                        // Lists without a root folder skip this check and go straight to the walk.
                        if (list.RootFolder != null)
                        {
                            if (!list.RootFolder.ContainingDocumentLibrary.Equals(list.Id))
                            {
                                // If filter is for document library then ignore other search results which are not based out of
                                // Document Libraries. Such search tokens will not match to the expected ancestor structure of the 
                                // search results.
                                return null;
                            }
                        }
                    }
                    // For a list, the folder walk runs under eSearchAll or when the list is its
                    // own root folder's document library; otherwise a chain that continues past
                    // the list's root folder drops the hit.
                    if (BuildSearchResultRecurseList(list, ref parentIds, ref parentPath))
                    {
                        if (buildAllParentIds)
                        {
                            // The list name goes into the path before the ancestors are prepended,
                            // giving for example Site/Team/Docs followed by any folder names added
                            // during the walk.
                            AddToParentPath(list.Name, ref parentPath);
                            BuildAllParentIds(backupSet, list, ref allParentIds, ref parentPath);
                        }

                        searchResult.AllParentIds = allParentIds;
                        searchResult.ParentPath = parentPath;
                        return searchResult;
                    }
                    return null;
                }

                // This is also caught per hit in Search, so an unknown top-level type only drops
                // that hit.
                throw new PBException("BUG: Top-level object type not supported");
            }
        }

        /// <summary>
        /// Loads an object of the backup set through the registered handler.
        /// </summary>
        private PBSerializedObject GetBackupSetObject(PartialBackupSet backupSet, Guid objectId)
        {
            // Every lookup goes through the handler with the set's guid and root directory; this
            // method keeps no cache, so each hit's walk loads its ancestors again.
            if (GetBackupSetObjectHandler != null)
            {
                return GetBackupSetObjectHandler(backupSet.BackupSetGuid, backupSet.BackupSetRoot, objectId);
            }

            throw new PBException("GetBackupSetObjectHandler cannot be null");
        }

        /// <summary>
        /// Recursively called until the search result object is found. Used for pb web objects.
        /// </summary>
        /// <param name="web">A BackupSetPBWeb object.</param>
        /// <param name="parentIds">Colon and comma separated string of PB result obect ID's to parse.</param>
        /// <returns>Null until the correct object is found. return the search result object if object is selected to back up.</returns>
        private bool BuildSearchResultRecurseWeb(BackupSetPBWeb web, ref string parentIds, ref string parentPath)
        {
            // Get the next object and remove from the list of parent IDs.. Yes, this will remove it from the variable using this recursively.
            string firstObjectType = PopParentObjectType(ref parentIds);
            // The id is not used, since the only child expected after a web is its root folder,
            // which is taken from web.RootFolder.
            Guid firstObjectId = PopParentObjectId(ref parentIds);

            if(parentIds == null) //web is the last of the object in the chain. has to be selected for backup.
            {
                if (firstObjectType.Equals("BackupSetPBFolder")) return false; // root folder is not included in BackupSetPBObject model
                return true;
            }

            // Any further pairs must start with the root folder; under eSearchAll the folder walk
            // consumes the rest, and under any other filter the hit is dropped.
            if (firstObjectType.Equals("BackupSetPBFolder"))
            {
                if (ObjectFilter == SearchObjectFilter.eSearchAll)
                {
                    var rootFolder = web.RootFolder;
                    BuildSearchResultRecurseFolder(rootFolder, ref parentIds, ref parentPath);
                }
                else return false; //Skip the root folder for document library and folders filters
            }
            else
            {
                throw new PBException("A BackupSetPBWeb parent can only have the root folder as a child object");
            }
            return true;
        }

        /// <summary>
        /// Recusively called until the search object is found. For pb folders.
        /// </summary>
        /// <param name="folder">A BackupSetPBFolder object.</param>
        /// <param name="parentIds">Colon and comma separated string of PB result obect ID's to parse.</param>
        private void BuildSearchResultRecurseFolder(BackupSetPBFolder folder, ref string parentIds, ref string parentPath)
        {
            // Get the next object and remove from the list of parent IDs.. Yes, this will remove it from the variable using this method recursively.
            string firstObjectType = PopParentObjectType(ref parentIds);
            // The popped pair names a subfolder of folder, and its guid selects that subfolder
            // from SubFolders.
            Guid firstObjectId = PopParentObjectId(ref parentIds);

            // The last pair ends the walk before any lookup, so its name is never added to the
            // path. Example: after the root folder, the pairs a and then b add only a's name.
            if (parentIds == null)
            {
                return;
            }

            if (firstObjectType.Equals("BackupSetPBFolder"))
            {
                BackupSetPBFolder subFolder = folder.SubFolders[firstObjectId];
                if (buildAllParentIds)
                {
                    // Folder names are appended while walking down, so the ancestors prepended
                    // later by AddToParentPath end up in front of them.
                    if (string.IsNullOrEmpty(parentPath))
                        parentPath = subFolder.Name;
                    else
                        parentPath = string.Format("{0}/{1}", parentPath, subFolder.Name);
                }
                BuildSearchResultRecurseFolder(subFolder, ref parentIds, ref parentPath);

            }
            else
            {
                throw new PBException("BUG: Child of folder must be folder");
            }
        }

        private bool BuildSearchResultRecurseList(BackupSetPBList list, ref string parentIds, ref string parentPath)
        {
            string parentType = PopParentObjectType(ref parentIds);
            // As in the web walk, the id is unused; the list's own RootFolder is followed instead.
            Guid parentObjectId = PopParentObjectId(ref parentIds);

            if (parentIds == null) //web is the last of the object in the chain. has to be selected for backup.
            {
                if (parentType.Equals("BackupSetPBFolder")) return false; // root folder is not included in BackupSetPBObject model
                return true;
            }

            if (parentType.Equals("BackupSetPBFolder"))
            {
                // Allow sub folders to be backed up only if search is on all objects or on document library. 
                // No need to go in deeper
                if (ObjectFilter == SearchObjectFilter.eSearchAll || list.RootFolder.ContainingDocumentLibrary.Equals(list.Id))
                {
                    var rootFolder = list.RootFolder;
                    BuildSearchResultRecurseFolder(rootFolder, ref parentIds, ref parentPath);
                }
                else return false; //Skip the folders for document library and folders filters

            }
            else
            {
                throw new PBException("BUG: Child of list must be folder");
            }
            return true;
        }

        /// <summary>
        /// Construct all parent IDs and parent path from object passed till root.
        /// </summary>
        /// <param name="pbObject"></param>
        /// <param name="allParentIds"></param>
        /// <param name="parentPath"></param>
        private void BuildAllParentIds(PartialBackupSet backupSet, PBSerializedObject pbObject, ref string allParentIds, ref string parentPath)
        {
            // Walks upward one level per call, prepending each ancestor's Type:guid to
            // allParentIds and its name to parentPath, and stops at an object that yields no
            // parent here, such as a site or a non-root web without ParentWeb. Example: list Docs
            // in web Team, whose parent is the root web of site S, prefixes allParentIds with S,
            // the root web and Team in that order, and the path becomes S/Team/Docs; the root
            // web's id is recorded but its name is not.
            PBSerializedObject parent = null;
            if (pbObject is BackupSetPBWeb)
            {
                // hit a BackupSetPBWeb
                var web = (BackupSetPBWeb)pbObject;
                if (web.IsRootWeb)
                {
                    parent = GetBackupSetObject(backupSet, web.SiteId);
                }
                else if (web.ParentWeb.HasValue)
                {
                    parent = GetBackupSetObject(backupSet, web.ParentWeb.Value);
                }
            }
            else if (pbObject is BackupSetPBList)
            {
                // hit a BackupSetPBList
                var list = (BackupSetPBList)pbObject;
                parent = GetBackupSetObject(backupSet, list.ParentWeb);
            }

            // A root web is recorded in the ids and then skipped over to its site, so the site,
            // not the root web, supplies the path name and the next step.
            if (parent is BackupSetPBWeb)
            {
                var web = (BackupSetPBWeb)parent;
                if (web.IsRootWeb)
                {
                    AddToAllParentIds(parent, ref allParentIds);
                    parent = GetBackupSetObject(backupSet, web.SiteId);
                }
            }

            if (parent != null)
            {
                AddToAllParentIds(parent, ref allParentIds);
                AddToParentPath(parent.Name, ref parentPath);
                BuildAllParentIds(backupSet, parent, ref allParentIds, ref parentPath);
            }
        }

        /// <summary>
        /// Prepends, so the ids read from the top of the hierarchy down, and the type name comes
        /// from the runtime type. Example: a BackupSetPBSite instance S added in front of
        /// "BackupSetPBWeb:w" gives "BackupSetPBSite:S,BackupSetPBWeb:w".
        /// </summary>
        private static void AddToAllParentIds(PBSerializedObject pbObject, ref string allParentIds)
        {
            if (pbObject != null)
            {
                if (string.IsNullOrEmpty(allParentIds))
                    allParentIds = string.Format("{0}:{1}", pbObject.GetType().Name, pbObject.Id);
                else
                    allParentIds = string.Format("{0}:{1},{2}", pbObject.GetType().Name, pbObject.Id, allParentIds);
            }
        }

        /// <summary>
        /// Also prepends, joining with '/', and an empty or null name leaves the path unchanged.
        /// Example: adding Team in front of Docs gives Team/Docs.
        /// </summary>
        private static void AddToParentPath(string parentName, ref string parentPath)
        {
            if (!string.IsNullOrEmpty(parentName))
            {
                if (string.IsNullOrEmpty(parentPath))
                    parentPath = parentName;
                else
                    parentPath = string.Format("{0}/{1}", parentName, parentPath);
            }
        }

        #region Public functions

        /// <summary>
        /// Split the given string into 2 on the basis of first occurance of ":"
        /// Return fist part and pass back the second part to the parent function.
        /// </summary>
        /// <param name="parentIds">Colon and Comma separated string to parse</param>
        /// <returns>First_Half of the string</returns>
        public static string PopParentObjectType(ref string parentIds)
        {
            // Get text till the colon and remove that part of the string
            string objectType = parentIds.Substring(0, parentIds.IndexOf(":"));
            // Example: "BackupSetPBWeb:g1,BackupSetPBFolder:g2" returns "BackupSetPBWeb" and
            // leaves "g1,BackupSetPBFolder:g2". Without a colon, Substring gets a length of -1 and
            // throws, and a null string throws as well, so callers must stop once
            // PopParentObjectId has set it to null.
            parentIds = parentIds.Substring(parentIds.IndexOf(":") + 1);
            return objectType;
        }

        /// <summary>
        /// Split the given string into 2 on the basis of first occurance of ","
        /// Return fist part and pass back the second part to the parent function.
        /// </summary>
        /// <param name="parentIds">Colon and Comma separated string to parse</param>
        /// <returns>First half of the string</returns>
        public static Guid PopParentObjectId(ref string parentIds)
        {
            // Check for remaining parents and get the next ID in the chain
            if (parentIds.IndexOf(",") != -1)
            {
                // Continuing the example, "g1,BackupSetPBFolder:g2" returns g1 and leaves
                // "BackupSetPBFolder:g2".
                string id = parentIds.Substring(0, parentIds.IndexOf(","));
                parentIds = parentIds.Substring(parentIds.IndexOf(",") + 1);
                return new Guid(id);
            }

            // With no comma left, the remainder is the final id, and the null left in parentIds is
            // the end-of-chain signal every walker tests for; a value that is not a guid makes the
            // Guid constructor throw FormatException.
            string localParentIds = parentIds;
            parentIds = null;
            return new Guid(localParentIds); //source object is the last one in the chain. Set the remaining string to empty.
        }

        #endregion //------------------- Public functions -------------------

        // IDisposable implementation:
        // http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx

        #region IDisposable Members

        public void Dispose()
        {
            // Closing happens once; SuppressFinalize then stops the finalizer from running
            // Dispose(false) later.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (! disposed)
            {
                if (disposing)
                {
                    // Dispose managed objects:
                    if (searcher != null)
                    {
                        // Disposing the combined reader also closes the per-backup-set readers
                        // created in the constructor.
                        searcher.IndexReader.Dispose();
                    }
                }

                // Cleared on both paths so that this instance no longer references the handler's
                // target.
                if (GetBackupSetObjectHandler != null)
                {
                    GetBackupSetObjectHandler = null;
                }

                disposed = true; // Dont do this twice.
            }
        }

        ~BackupSetSearcher()
        {
            // On the finalizer path the searcher is not touched, since other managed objects may
            // already have been finalized.
            Dispose(false);
        }

        // bool that tells whether Dispose has already been called.
        private bool disposed;

        #endregion
    }
}
