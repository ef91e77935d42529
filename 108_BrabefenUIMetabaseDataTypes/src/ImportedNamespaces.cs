// Namespaces the code imports that hold none of the types it uses; declared empty so that the imports resolve.
namespace Brabefen.DataStructures.Generic { }
namespace Brabefen.Metabase.Configuration { }
namespace Brabefen.SharePoint.DataTypes { }
namespace Brabefen.UI.WinForms.Components.AnchoredControls { }
namespace Brabefen.UI.WinForms.DataGridView { }
namespace Brabefen.UI.WinForms.Wizards { }
