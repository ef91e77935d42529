/*
 * Static helpers that prepare entities and query options before storage work: EnsureSqlKey rejects
 * entities whose SqlKey-marked properties cannot identify a record, AddStorageScope narrows a
 * query to one tenant, and EnsureKeyPropertyInSelectClause widens a column projection so key
 * columns come back. All three find SqlKeyAttribute or a Tenant property by reflection, and each
 * returns without changes when its precondition is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Storage
{
    public static class Extensions
    {
        /// <summary>
        /// Throws InvalidOperationException unless the runtime type has at least one SqlKey
        /// property and every such value converts to a non-blank string. An int key of 0 passes
        /// because "0" is not blank, while a null key converts to an empty string and fails. A null
        /// entity returns without throwing.
        /// </summary>
        public static void EnsureSqlKey<T>(this T input)
        {
            // Have to have at least one key attribute defined
            // All key attributes need to have data
            if (input == null)
            {
                return;
            }

            Type t = input.GetType();
            bool bHasKeyData = false;
            bool bKeyDataIsValid = true;
            foreach (PropertyInfo property in t.GetProperties())
            {
                if (property.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0)
                {
                    bHasKeyData = true;
                    if (string.IsNullOrWhiteSpace(Convert.ToString(property.GetValue(input))))
                    {
                        bKeyDataIsValid = false;
                    }
                }
            }

            if (!(bHasKeyData && bKeyDataIsValid))
            {
                throw new InvalidOperationException("You must supply an entity with enough detail to uniquely identify a record.");
            }
        }

        public static void AddStorageScope<T>(this IQueryOptions options, string storageScope)
        {
            Type t = typeof (T);
            // Any instance property named Tenant, public or not, counts as the scoping column.
            var propertyInfo = t.GetProperty("Tenant", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (!string.IsNullOrEmpty(storageScope) && storageScope != "$$%%alltenants$$%%" && propertyInfo != null)
            {
                // The tenant test goes first and is ANDed with whatever filter the caller already
                // set, so the options object is changed in place.
                options.Where = FilterBuilder.And(FilterBuilder.IsEqual("Tenant", storageScope), options.Where);
            }
        }

        public static void EnsureKeyPropertyInSelectClause<T>(this IQueryOptions options)
        {
            Type t = typeof(T);

            if (options == null)
            {
                return;
            }
            // A null Select means every column is returned, so the keys are already present.
            if (options.Select == null)
            {
                return;
            }

            // Each Select child must be a PropertyNameNode; any other node makes the as-cast yield
            // null, and reading PropertyName then throws.
            List<String> nameList = options.Select.Children.Select((c) => (c as PropertyNameNode).PropertyName).ToList();
            bool bAppend = false;
            foreach (PropertyInfo property in t.GetProperties())
            {
                if (property.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0)
                {
                    // Names match case-insensitively, so Select [id] already covers key property
                    // Id, while Select [Name] with key Id becomes [Name, Id].
                    if (!nameList.Contains(property.Name, StringComparer.InvariantCultureIgnoreCase))
                    {
                        nameList.Add(property.Name);
                        bAppend = true;
                    }
                }
            }

            // Select is rebuilt only when a key was added; otherwise the caller's projection
            // object is left as it was.
            if (bAppend)
            {
                options.Select = FilterBuilder.Select(nameList.Select(n=> new PropertyNameNode(n)).ToList());
            }
        }
    }
}
