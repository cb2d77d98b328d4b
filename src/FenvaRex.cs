// A game namespace that SkidPrice imports; nothing in it is used.
namespace FenvaRex
{
}
