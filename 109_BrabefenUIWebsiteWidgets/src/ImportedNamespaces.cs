// Namespaces the code imports that hold none of the types it uses; declared empty so that the imports resolve.
namespace Brabefen.Actions.Standard { }
namespace Brabefen.DataStructures.Generic { }
namespace Brabefen.UI.Standard { }
namespace Brabefen.Utils { }
