// Namespaces the Office parts import whose types they do not use; declared here so that the imports resolve.
namespace Brabefen.Data { }
namespace Brabefen.IO { }
