/*
 * Base for serialized wrappers of server items: it records the item's numeric ID and builds its
 * own field list from entries already held in a parent field list.
 */
using System;
using Microsoft.SharePoint;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal abstract class InternalPBItem : InternalPBSerializedObject
    {
        #region Fields

        private readonly int _ordinalId;

        private readonly InternalPBFieldList _fields;

        #endregion Fields

        #region Properties

        public int OrdinalId { get { return _ordinalId; } }
        public InternalPBFieldList Fields { get { return _fields; } }

        #endregion Properties

        #region Constructors

        protected InternalPBItem(SPItem item, Guid itemGuid, string name, string displayName, InternalPBFieldList parentFieldList)
            : base(itemGuid, name, displayName)
        {
            _ordinalId = item.ID;

            SPFieldCollection itemFields = item.Fields;
            // Sized to the item's field count, so one entry per server field fits without growing.
            _fields = new InternalPBFieldList(itemFields.Count);
            foreach (SPField spField in itemFields)
            {
                // Each field is looked up by its Id in parentFieldList, so the parent must already
                // hold every field the item has, and the item then shares the parent's field
                // objects.
                _fields.Add(parentFieldList[spField.Id]);
            }
        }

        #endregion Constructors
    }
}
