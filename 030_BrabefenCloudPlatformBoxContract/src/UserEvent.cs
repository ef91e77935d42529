/*
 * Defines the shape of a single user event and the closed set of kinds it can have. Instances are
 * mutable property bags with no validation, so any property may be left null or default.
 */
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Platform.Box.Contracts
{
    public class UserEvent
    {
        public string EventID { get; set; }
        public string CreatedBy { get; set; }
        public UserEventType EventType { get; set; }
        public string SessionID { get; set; }
        /// <summary>
        /// Source is typed as the ILocation interface, so any implementation can be assigned, and
        /// it stays null until set.
        /// </summary>
        public ILocation Source { get; set; }
    }

    /// <summary>
    /// Members take implicit values from zero in declaration order, so ITEM_CREATE is 0 and
    /// ITEM_UPLOAD is 1. Inserting or reordering members shifts the number of every later member.
    /// </summary>
    public enum UserEventType
    {
        ITEM_CREATE,
        ITEM_UPLOAD,
        COMMENT_CREATE,
        COMMENT_DELETE,
        ITEM_DOWNLOAD,
        ITEM_PREVIEW,
        ITEM_MOVE,
        ITEM_COPY,
        TASK_ASSIGNMENT_CREATE,
        TASK_CREATE,
        LOCK_CREATE,
        LOCK_DESTROY,
        ITEM_TRASH,
        ITEM_UNDELETE_VIA_TRASH,
        COLLAB_ADD_COLLABORATOR,
        COLLAB_ROLE_CHANGE,
        COLLAB_INVITE_COLLABORATOR,
        COLLAB_REMOVE_COLLABORATOR,
        ITEM_SYNC,
        ITEM_UNSYNC,
        ITEM_RENAME,
        ITEM_SHARED_CREATE,
        ITEM_SHARED_UNSHARE,
        ITEM_SHARED,
        ITEM_MAKE_CURRENT_VERSION,
        TAG_ITEM_CREATE,
        ENABLE_TWO_FACTOR_AUTH,
        MASTER_INVITE_ACCEPT,
        MASTER_INVITE_REJECT,
        ACCESS_GRANTED,
        ACCESS_REVOKED,
        GROUP_ADD_USER,
        GROUP_REMOVE_USER
    }
}
