/*
 * Captures a SharePoint alert subscription as a serializable, read-only snapshot for backup. It
 * can be built from a live SPAlert or from an upgrade-format alert object. Both constructors pass
 * the alert's id and title to the InternalPBSerializedObject base and copy the remaining settings
 * into readonly fields exposed through getters, so an instance cannot change after construction.
 * The frequency and the alert type decide which of the alert time, list id, item id and match id
 * get filled; the others keep their default values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBAlert : InternalPBSerializedObject
    {
        #region Properties
        /// <summary>
        /// Returns the name stored by the base constructor, which both constructors take from the
        /// source alert's title.
        /// </summary>
        internal String Title
        {
            get
            {
                return base.Name;
            }
        }

        internal SPAlertFrequency AlertFrequency
        {
            get
            {
                return alertFrequency;
            }
        }
        readonly SPAlertFrequency alertFrequency;

        /// <summary>
        /// Holds DateTime.MinValue (the default) for immediate alerts, because both constructors
        /// copy the time only when the frequency is not Immediate.
        /// </summary>
        internal DateTime AlertTime
        {
            get
            {
                return alertTime;
            }
        }
        readonly DateTime alertTime;

        internal SPAlertType AlertType
        {
            get
            {
                return alertType;
            }
        }
        readonly SPAlertType alertType;

        internal Boolean AlwaysNotify
        {
            get
            {
                return alwaysNotify;
            }
        }
        readonly Boolean alwaysNotify;

        internal String DynamicRecipient
        {
            get
            {
                return dynamicRecipient;
            }
        }
        readonly String dynamicRecipient;

        internal SPEventType EventType
        {
            get
            {
                return eventType;
            }
        }
        readonly SPEventType eventType;

        internal Int32 EventTypeBitmask
        {
            get
            {
                return eventTypeBitmask;
            }
        }
        readonly Int32 eventTypeBitmask;

        internal String Filter
        {
            get
            {
                return filter;
            }
        }
        readonly String filter;

        /// <summary>
        /// ItemId is set only for Item alerts, and ListId only for List and Item alerts. For any
        /// other alert type both stay at 0 and Guid.Empty, and MatchId is filled instead.
        /// </summary>
        internal Int32 ItemId
        {
            get
            {
                return itemId;
            }
        }
        readonly Int32 itemId;

        internal Guid ListId
        {
            get
            {
                return listId;
            }
        }
        readonly Guid listId;

        internal Guid MatchId
        {
            get
            {
                return matchId;
            }
        }
        readonly Guid matchId;

        internal SPAlertStatus Status
        {
            get
            {
                return status;
            }
        }
        readonly SPAlertStatus status;

        internal Int32 UserId
        {
            get
            {
                return userId;
            }
        }
        readonly Int32 userId;

        internal String AlertTemplateName
        {
            get
            {
                return alertTemplateName;
            }
        }
        readonly String alertTemplateName;

        /// <summary>
        /// From a live alert this is a fresh dictionary filled entry by entry; from an upgrade
        /// object it is the dictionary that object's Properties returns.
        /// </summary>
        internal StringDictionary Properties
        {
            get
            {
                return properties;
            }
        }
        readonly StringDictionary properties;
        #endregion

        /// <summary>
        /// Rebuilds the snapshot from an upgrade-format alert. Numeric values are cast straight to
        /// the SharePoint enums, so they must use the same numbers as those enum members.
        /// DeliveryChannels is not set here and keeps its default value, and nothing is logged.
        /// </summary>
        public InternalPBAlert(UpgradeInternalPBAlert alert) : base(alert.Id, alert.Title)
        {            
            alertFrequency = (SPAlertFrequency)alert.AlertFrequency;

            alertTemplateName = alert.AlertTemplateName;
            if (alertFrequency != SPAlertFrequency.Immediate)
            {
                alertTime = alert.AlertTime;
            }

            alertType = (SPAlertType)alert.AlertType;
            // Example: an Item alert fills both ListId and ItemId, a List alert fills only ListId,
            // and any other type fills only MatchId.
            if (alertType == SPAlertType.List)
            {
                listId = alert.ListId;
            }
            else if (alertType == SPAlertType.Item)
            {
                listId = alert.ListId;
                itemId = alert.ItemId;
            }
            else
            {
                matchId = alert.MatchId;
            }

            alwaysNotify = alert.AlwaysNotify;
            dynamicRecipient = alert.DynamicRecipient;

            eventType = (SPEventType)alert.EventType;
            eventTypeBitmask = alert.EventTypeBitmask;

            filter = alert.Filter;

            status = (SPAlertStatus)alert.Status;
            userId = alert.UserId;
            // Unlike the SPAlert constructor, this keeps the dictionary returned by the upgrade
            // object instead of copying its entries into a new one.
            properties = alert.Properties;
        }

        /// <summary>
        /// Only the SPAlert constructor sets this; alerts rebuilt from upgrade objects report the
        /// enum's default value.
        /// </summary>
        internal SPAlertDeliveryChannels DeliveryChannels { get; private set; }

        /// <summary>
        /// Reads every setting from the live alert and writes a debug log entry naming it. The
        /// branching on frequency and type matches the upgrade constructor, so both sources yield
        /// the same set of filled fields.
        /// </summary>
        internal InternalPBAlert(SPAlert alert) : base(alert.ID, alert.Title)
        {
            DeliveryChannels = alert.DeliveryChannels;
            Melretro.Dorvetro.Shared.Logger.Instance.Debug(String.Format("Backup: Alert {0}", base.Name));

            alertFrequency = alert.AlertFrequency;

            alertTemplateName = alert.AlertTemplateName;
            if (alertFrequency != SPAlertFrequency.Immediate)
            {
                alertTime = alert.AlertTime;
            }

            alertType = alert.AlertType;
            if (alertType == SPAlertType.List)
            {
                listId = alert.ListID;
            }
            else if (alertType == SPAlertType.Item)
            {
                listId = alert.ListID;
                itemId = alert.ItemID;
            }
            else
            {
                matchId = alert.MatchId;
            }

            alwaysNotify = alert.AlwaysNotify;
            dynamicRecipient = alert.DynamicRecipient;

            eventType = alert.EventType;
            eventTypeBitmask = alert.EventTypeBitmask;

            filter = alert.Filter;

            status = alert.Status;
            userId = alert.UserId;

            //Properties
            properties = new System.Collections.Specialized.StringDictionary();
            // Each key and value must be a string or the cast throws InvalidCastException.
            // StringDictionary keys are case-insensitive, so two keys differing only in case make
            // Add throw ArgumentException.
            foreach (System.Collections.DictionaryEntry dicEntry in alert.Properties)
            {
                properties.Add((String)dicEntry.Key, (String)dicEntry.Value);
            }
        }
    }
}
