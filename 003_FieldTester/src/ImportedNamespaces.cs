// Namespaces MainForm imports whose types it does not use; declared here so that the imports resolve.
namespace Brabefen.DataStructures.Generic { }
