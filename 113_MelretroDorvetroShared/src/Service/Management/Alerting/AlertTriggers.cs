using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.Service.Management.Alerting
{
    /// <summary> 
    /// Abstract base class that represents events DorveTro publishes as alerts.
    /// The Service holds onto a collection of alert triggers in its configuration
    /// scope. These triggers determine whether an operation the service
    /// performs should trigger an alert.
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class AlertTrigger
    {
        /// <summary>
        /// Identifies the nature of events that can cause a Service alert.
        /// </summary>
        protected AlertTriggerType alertTriggerType;
        private int alertConfigurationTriggerId;

        /// <summary>
        /// Gets or sets the database identifier for the alert trigger.
        /// </summary>
        /// <value>The <see cref="AlertConfigurationTriggerId" />.</value>
        public int AlertConfigurationTriggerId
        {
            get { return alertConfigurationTriggerId; }
            set { alertConfigurationTriggerId = value; }
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public abstract byte[] GetSerializedTriggerData();

        /// <summary>
        /// Gets the <see cref="AlertTriggerType"/> of the alert trigger represented by
        /// the current instance.
        /// </summary>
        public AlertTriggerType AlertTriggerType
        {
            get { return this.alertTriggerType; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlertTrigger" /> class.
        /// </summary>
        /// <param name="triggerType">The trigger type.</param>
        protected AlertTrigger( AlertTriggerType triggerType )
        {
            this.alertTriggerType = triggerType;
        }

        /// <summary>
        /// Reports the list of .Net types which are subclasses of this abstract class.
        /// </summary>
        private static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            // Make sure to add additional alert triggers to list
            return new Type[]{
				typeof(DefaultPrimaryBackupServiceUnavailableAlertTrigger),
				typeof(DifferentialEscalatedToFullAlertTrigger),
				typeof(DiskSpaceErrorAlertTrigger),
				typeof(DiskSpaceWarningAlertTrigger),
				typeof(OperationCancelledAlertTrigger),
				typeof(OperationDurationTooLongAlertTrigger),
				typeof(OperationFailedAlertTrigger),
				typeof(OperationHandledBySecondaryBackupServiceAlertTrigger),
				typeof(OperationSucceededAlertTrigger),
				typeof(OperationWarningAlertTrigger)};
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert upon the
    /// completion of an operation.
    /// </summary>
    [Serializable]
    public class OperationSucceededAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;
        private Boolean triggerOnPreview;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        public Boolean TriggerOnPreview
        {
            get { return triggerOnPreview; }
            set { triggerOnPreview = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationSucceededAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// upon backup success; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// upon restore success; otherwise, false.</param>
        /// <param name="triggerOnPreview">True if the service should trigger an alert
        /// upon preview success; otherwise, false.</param>
        public OperationSucceededAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore, Boolean triggerOnPreview)
            : base(AlertTriggerType.OperationSucceeded)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
            this.triggerOnPreview = triggerOnPreview;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationSucceededAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationSucceededAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationSucceeded)
        {
            //will convert backup and restore triggers in an array of Booleans
            bool[] array = serializedTriggerData.Convert<Boolean[]>();
            this.triggerOnBackup = array[0];
            this.triggerOnRestore = array[1];

            //if arra has sufficient length and does not fail the check, add conversion for preview triggers.
            //This has to be because some of the SerializedTriggerData will still have two and need to correctly
            //set the value to false
            if (array.Length >= 3)
            {
                this.triggerOnPreview = array[2];
            }
        }

        /// <summary>
        /// Get sthe array, fo booleans that represent whether the operation triggers a backup
        /// or a restore, and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(
                new Boolean[] { this.triggerOnBackup, this.triggerOnRestore, this.triggerOnPreview });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert upon the
    /// completion of an operation with warnings.
    /// </summary>
    [Serializable]
    public class OperationWarningAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;
        private Boolean triggerOnPreview;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        public Boolean TriggerOnPreview
        {
            get { return triggerOnPreview; }
            set { triggerOnPreview = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationWarningAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// upon backup-with-warning completion; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// upon restore-with-warning completion; otherwise, false.</param>
        /// <param name="triggerOnPreview">True if the service should trigger an alert
        /// upon preview-with-warning completion; otherwise, false.</param>
        public OperationWarningAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore, Boolean triggerOnPreview)
            : base(AlertTriggerType.OperationWarning)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
            this.triggerOnPreview = triggerOnPreview;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationWarningAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationWarningAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationWarning)
        {
            //will convert backup and restore triggers in an array of Booleans
            bool[] array = serializedTriggerData.Convert<Boolean[]>();
            this.triggerOnBackup = array[0];
            this.triggerOnRestore = array[1];


            //if arra has sufficient length and does not fail the check, add conversion for preview triggers.
            //This has to be because some of the SerializedTriggerData will still have two and need to correctly
            //set the value to false
            if (array.Length >= 3)
            {
                this.triggerOnPreview = array[2];
            }
        }

        /// <summary>
        /// Get sthe array, fo booleans that represent whether the operation triggers a backup
        /// or a restore, and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(
                new Boolean[] { this.triggerOnBackup, this.triggerOnRestore, this.triggerOnPreview });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert upon the
    /// failure to complete an operation.
    /// </summary>
    [Serializable]
    public class OperationFailedAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;
        private Boolean triggerOnPreview;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        public Boolean TriggerOnPreview
        {
            get { return triggerOnPreview; }
            set { triggerOnPreview = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationFailedAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// upon backup-with-errors completion; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// upon restore-with-errors completion; otherwise, false.</param>
        /// <param name="triggerOnPreview">True if the service should trigger an alert
        /// upon preview-with-errors completion; otherwise, false.</param>
        public OperationFailedAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore, Boolean triggerOnPreview)
            : base(AlertTriggerType.OperationFailed)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
            this.triggerOnPreview = triggerOnPreview;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationFailedAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationFailedAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationFailed)
        {
            //will convert backup and restore triggers in an array of Booleans
            bool[] array = serializedTriggerData.Convert<Boolean[]>();
            this.triggerOnBackup = array[0];
            this.triggerOnRestore = array[1];

            //if arra has sufficient length and does not fail the check, add conversion for preview triggers.
            //This has to be because some of the SerializedTriggerData will still have two and need to correctly
            //set the value to false
            if (array.Length >= 3)
            {
                this.triggerOnPreview = array[2];
            }
        }

        /// <summary>
        /// Get sthe array, fo booleans that represent whether the operation triggers a backup
        /// or a restore, and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(
                new Boolean[] { this.triggerOnBackup, this.triggerOnRestore, this.triggerOnPreview });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert when an operation
    /// is cancelled.
    /// </summary>
    [Serializable]
    public class OperationCancelledAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationCancelledAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// upon cancellation of a backup; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// upon cancellation of a restore; otherwise, false.</param>
        public OperationCancelledAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore)
            : base(AlertTriggerType.OperationCancelled)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationCancelledAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationCancelledAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationCancelled)
        {
            //will convert backup and restore triggers in an array of Booleans
            bool[] array = serializedTriggerData.Convert<Boolean[]>();
            this.triggerOnBackup = array[0];
            this.triggerOnRestore = array[1];
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// Get sthe array, fo booleans that represent whether the operation triggers a backup
        /// or a restore, and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(new Boolean[] { this.triggerOnBackup, this.triggerOnRestore, });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert when an operation
    /// was handled by the secondary backup service.
    /// </summary>
    [Serializable]
    public class OperationHandledBySecondaryBackupServiceAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationHandledBySecondaryBackupServiceAlertTrigger"/> class.
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// when the secondary backup service handles backup; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// when the secondary backup service handles restore; otherwise, false.</param>
        /// </summary>
        public OperationHandledBySecondaryBackupServiceAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore)
            : base(AlertTriggerType.OperationHandledBySecondaryBackupService)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationHandledBySecondaryBackupServiceAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationHandledBySecondaryBackupServiceAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationHandledBySecondaryBackupService)
        {
            bool[] array = serializedTriggerData.Convert<Boolean[]>();
            this.triggerOnBackup = array[0];
            this.triggerOnRestore = array[1];
        }

        /// <summary>
        /// Get sthe array, fo booleans that represent whether the operation triggers a backup
        /// or a restore, and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(new Boolean[] { this.triggerOnBackup, this.triggerOnRestore, });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert if a backup
    /// operation exceeds a configured duration.
    /// </summary>
    [Serializable]
    public class OperationDurationTooLongAlertTrigger : AlertTrigger
    {
        private Boolean triggerOnBackup;
        private Boolean triggerOnRestore;
        private TimeSpan duration;

        public Boolean TriggerOnBackup
        {
            get { return triggerOnBackup; }
            set { triggerOnBackup = value; }
        }

        public Boolean TriggerOnRestore
        {
            get { return triggerOnRestore; }
            set { triggerOnRestore = value; }
        }

        public TimeSpan Duration
        {
            get { return duration; }
            set { duration = value; }
        }

        public int UIDurationInterval
        {
            get
            {
                switch (UIDurationUnit)
                {
                    case DateTimeUnit.Day: return (int)duration.TotalDays;
                    case DateTimeUnit.Hour: return (int)duration.TotalHours;
                    case DateTimeUnit.Minute: return (int)duration.TotalMinutes;
                    case DateTimeUnit.Second: return (int)duration.TotalSeconds;
                    default: return (int)duration.TotalMilliseconds;
                }
            }
        }

        public DateTimeUnit UIDurationUnit
        {
            get
            {
                if (duration.TotalDays >= 1 && duration.Ticks % TimeSpan.TicksPerDay == 0) return DateTimeUnit.Day;
                if (duration.TotalHours >= 1 && duration.Ticks % TimeSpan.TicksPerHour == 0) return DateTimeUnit.Hour;
                if (duration.TotalMinutes >= 1 && duration.Ticks % TimeSpan.TicksPerMinute == 0) return DateTimeUnit.Minute;
                if (duration.TotalSeconds >= 1 && duration.Ticks % TimeSpan.TicksPerSecond == 0) return DateTimeUnit.Second;
                return DateTimeUnit.Millisecond;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationDurationTooLongAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert upon backup completion;
        /// otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert upon restore completion;
        /// otherwise, false.</param>
        /// <param name="interval">The numerical interval this trigger represents.</param>
        /// <param name="unit">The interval unit component this trigger represents.</param>
        public OperationDurationTooLongAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore, int interval, DateTimeUnit unit)
            : base(AlertTriggerType.OperationDurationTooLong)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;

            switch (unit)
            {
                case DateTimeUnit.Day:
                    this.duration = TimeSpan.FromDays(interval);
                    break;
                case DateTimeUnit.Hour:
                    this.duration = TimeSpan.FromHours(interval);
                    break;
                case DateTimeUnit.Minute:
                    this.duration = TimeSpan.FromMinutes(interval);
                    break;
                case DateTimeUnit.Second:
                    this.duration = TimeSpan.FromSeconds(interval);
                    break;
                case DateTimeUnit.Millisecond:
                    this.duration = TimeSpan.FromMilliseconds(interval);
                    break;
                default:
                    throw new NotImplementedException("DateTimeUnit." + unit);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationDurationTooLongAlertTrigger"/> class.
        /// </summary>
        /// <param name="triggerOnBackup">True if the service should trigger an alert
        /// upon backup completion; otherwise, false.</param>
        /// <param name="triggerOnRestore">True if the service should trigger an alert
        /// upon restore completion; otherwise, false.</param>
        /// <param name="duration">Duration to use for trigger</param>
        public OperationDurationTooLongAlertTrigger(Boolean triggerOnBackup, Boolean triggerOnRestore, TimeSpan duration)
            : base(AlertTriggerType.OperationDurationTooLong)
        {
            this.triggerOnBackup = triggerOnBackup;
            this.triggerOnRestore = triggerOnRestore;
            this.duration = duration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationDurationTooLongAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public OperationDurationTooLongAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.OperationDurationTooLong)
        {
            //will convert backup and restore triggers and the duration from an array of objects
            object[] array = serializedTriggerData.Convert<object[]>();
            this.triggerOnBackup = (bool)array[0];
            this.triggerOnRestore = (bool)array[1];

            this.duration = (TimeSpan)array[2];

        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// Gets the array of the backup and restore flags and the duration,
        /// and passes them to Melretro.Dorvetro.Shared.Helpers.SharedHelper.Convert
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return SharedHelper.Convert(new Object[] { this.triggerOnBackup, this.triggerOnRestore, this.duration });
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert when machine hosting the
    /// selected drive has less free space than required.
    /// For example, a full backup will fail, but an incremental backup might
    /// succeed.
    /// </summary>
    [Serializable]
    public class DiskSpaceWarningAlertTrigger : AlertTrigger
    {
        private readonly int gigsLeftBeforeWarning;

        public int GigsLeftBeforeWarning
        {
            get { return gigsLeftBeforeWarning; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskSpaceWarningAlertTrigger"/> class.
        /// </summary>
        /// <param name="gigsLeftBeforeWarning">The amount of gigabytes remaining before the
        /// warning is triggered.</param>
        public DiskSpaceWarningAlertTrigger(int gigsLeftBeforeWarning)
            : base(AlertTriggerType.DiskSpaceWarning)
        {
            this.gigsLeftBeforeWarning = gigsLeftBeforeWarning;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskSpaceWarningAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public DiskSpaceWarningAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.DiskSpaceWarning)
        {
            this.gigsLeftBeforeWarning = serializedTriggerData.Convert<int>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return gigsLeftBeforeWarning.Convert();
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert when the disk
    /// has less free space than will allow it to function properly.
    /// For example, incremental backup or full backup will fail
    /// </summary>
    [Serializable]
    public class DiskSpaceErrorAlertTrigger : AlertTrigger
    {
        private readonly int gigsLeftBeforeError;

        public int GigsLeftBeforeError
        {
            get { return gigsLeftBeforeError; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskSpaceErrorAlertTrigger"/> class.
        /// </summary>
        /// <param name="gigsLeftBeforeError">The amount of gigabytes free for the error
        /// to be triggered.</param>
        public DiskSpaceErrorAlertTrigger(int gigsLeftBeforeError)
            : base(AlertTriggerType.DiskSpaceError)
        {
            this.gigsLeftBeforeError = gigsLeftBeforeError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskSpaceErrorAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public DiskSpaceErrorAlertTrigger(Byte[] serializedTriggerData)
            : base(AlertTriggerType.DiskSpaceError)
        {
            this.gigsLeftBeforeError = serializedTriggerData.Convert<int>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return gigsLeftBeforeError.Convert();
        }
    }

    /// <summary>
    /// Indicates the service should generate an alert when an incremental
    /// or differential operation is escalated to a full operation.
    /// </summary>
    [Serializable]
    public class DifferentialEscalatedToFullAlertTrigger : AlertTrigger
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DifferentialEscalatedToFullAlertTrigger"/> class.
        /// </summary>
        public DifferentialEscalatedToFullAlertTrigger()
            : base(AlertTriggerType.DifferentialEscalatedToFull)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DifferentialEscalatedToFullAlertTrigger" />
        /// class.
        /// </summary>
        /// <param name="serializedTriggerData">The serialized trigger data.</param>
        public DifferentialEscalatedToFullAlertTrigger(Byte[] serializedTriggerData)
            : this()
        {
        }

        /// <summary>
        /// Returns a byte array representation of the instance. Since the differential escaltes to full - there is no
        /// dispostion for the serialized data - return an empty array.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation is
        /// stored in the configuration database along with a number indicating
        /// what alert trigger type this represents.
        /// </returns>
        public override byte[] GetSerializedTriggerData()
        {
            return new Byte[] { };
        }
    }
}
