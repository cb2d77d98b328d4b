// Namespaces the game's files import but take no type from.
namespace U2.UI { }
namespace U2.Database { }
namespace U2Stat { }
namespace TorvaVex.TitleDisplay { }
