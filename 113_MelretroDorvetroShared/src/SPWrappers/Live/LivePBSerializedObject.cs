namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
    using System;

    [Serializable]
    public abstract class LivePBSerializedObject : PBSerializedObject
    {
        /// <summary>
        /// Initializes a new instance of the LivePBSerializedObject class.
        /// </summary>
        protected
        LivePBSerializedObject(
            Guid id )
            : base( id, null, null )
        {
        } 

        /// <summary>
        /// Initializes a new instance of the LivePBSerializedObject class.
        /// </summary>
        protected
        LivePBSerializedObject(
            Guid        id,
            string      name )
            : base( id, name, null )
        {
        } 

        /// <summary>
        /// Initializes a new instance of the LivePBSerializedObject class.
        /// </summary>
        protected
        LivePBSerializedObject(
            Guid        id,
            string      name,
            string      displayName )
            : base( id, name, displayName )
        {
        } 
    }
}
