/*
 * Defines the kinds of gathering sources, with None as the zero default.
 */
namespace Gathering {
    internal enum SourceKind { None=0, Plant=1, Mining=2, Fishing=3, Chest=4 }
}
