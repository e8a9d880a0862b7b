// Test data: a module built for another contract version.
namespace ValheimAdminTool
{
    internal sealed class InvisibilityModule : IAdminInvisibilityModule
    {
        public int ContractVersion => 2;
        public bool Available => true;
        public bool Active => false;
        public string Status => "";
        public void Initialize() { }
        public void Set(bool enabled) { }
        public void Update() { }
        public void Dispose() { }
    }
}
