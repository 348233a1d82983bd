namespace SailwindProvisions { internal class _P {} }
