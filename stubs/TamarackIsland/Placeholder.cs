namespace TamarackIsland { internal class _P {} }
namespace Tamarack { internal class _P {} }
