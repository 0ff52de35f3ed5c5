// Namespaces that files of the library import and that hold no type of their own here: the
// imports are unused (BarcodeLib is not a package this build can get).
namespace KKMLib.Utility { }
namespace BarcodeLib { }
