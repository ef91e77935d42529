/*
 * Alert trigger of type DefaultPrimaryBackupServiceUnavailable that carries no data of its own.
 * Serializing it yields an empty array, and the byte-array constructor ignores its input and
 * builds the same object as the parameterless one.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management.Alerting
{
    /// <summary>
    /// Alert triger for Default Primary Backup Service unavailability for override actions
    /// </summary>
    [Serializable]
    public class DefaultPrimaryBackupServiceUnavailableAlertTrigger : AlertTrigger
    {
        public DefaultPrimaryBackupServiceUnavailableAlertTrigger()
            : base(AlertTriggerType.DefaultPrimaryBackupServiceUnavailable)
        {
        }

        public DefaultPrimaryBackupServiceUnavailableAlertTrigger(byte[] serializedTriggerData)
            : this()
        {

        }

        public override byte[] GetSerializedTriggerData()
        {
            return new byte[0];
        }
    }
}
