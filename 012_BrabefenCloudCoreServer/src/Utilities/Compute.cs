/*
 * Turns a semicolon-separated guest list into workers. Each segment is resolved as a named
 * IWorkerEntryPoint from the Unity container, with optional "|name=value" parts passed as
 * constructor parameter overrides. For example, "Indexer|batch=10;Mailer" yields an Indexer built
 * with batch set to the string "10", followed by a Mailer. Workers come back in list order, and
 * the first unknown name stops the whole build with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class Compute
    {
        /// <summary>
        /// Uses the <see cref="IUnityContainer" /> to build the <see cref="IWorkerEntryPoint" />.
        /// </summary>
        /// <param name="guestList">string delimited list of complex IWorkFlow guest and its params</param>
        /// <param name="container">The container.</param>
        /// <exception cref="System.InvalidOperationException">
        /// WorkerRoleShim Guest List from app.config is missing or invalid.
        /// or
        /// WorkerRoleShim Guest List from app.config contains unknown worker name '{0}'.
        /// </exception>
        public static List<IWorkerEntryPoint> WorkersFromGuestList(string guestList, IUnityContainer container)
        {
            var workers = new List<IWorkerEntryPoint>();
            // Rejects a null or empty list before any parsing.
            if (string.IsNullOrEmpty(guestList))
            {
                throw new InvalidOperationException("WorkerRoleShim Guest List from app.config is missing or invalid.");
            }
            // Empty segments are kept, so a trailing ";" produces an empty guest name that fails
            // the lookup below.
            var strGuests = guestList.Split(';');
            foreach (var complexGuest in strGuests)
            {
                var paramsList = new List<ParameterOverride>();
                paramsList.Clear();
                var guestName = complexGuest;
                // complex guest breaks into (strGuestName|param1=value1|param2=value2)
                if (complexGuest.Contains('|'))
                {
                    // Guest params are passed to worker constructer from config
                    var nm = complexGuest.Split('|');
                    guestName = nm[0];
                    // Guest params - every segment after nm[0] is a name=value pair
                    for (int i = 1; i < nm.Length; i++)
                    {
                        // "a=b=c" gives the override "a" with the value "b", and the rest is
                        // dropped. A segment without "=" throws when param[1] is read. Values are
                        // always passed as strings.
                        var param = nm[i].Split('=');
                        paramsList.Add(new ParameterOverride(param[0], param[1]));
                    }
                }
                // for each guest name find a registration of the same name
                bool guestExists = false;
                // Any registration of any type whose name matches, ignoring case, counts as a
                // match.
                foreach (var registration in container.Registrations)
                {
                    if (string.Compare(registration.Name, guestName, true) == 0)
                    {
                        guestExists = true;
                        break;
                    }
                }
                if (guestExists)
                {
                    // instantiate by name pass in complex params (for dynamic run time state)
                    workers.Add(container.Resolve<IWorkerEntryPoint>(guestName, paramsList.ToArray()));
                }
                else
                {
                    // The message quotes the whole segment, parameters included, rather than just
                    // the guest name.
                    throw new InvalidOperationException(string.Format("WorkerRoleShim Guest List from app.config contains unknown worker name '{0}'.", complexGuest));
                }
            }

            return workers;
        }
    }
}
