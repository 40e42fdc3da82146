namespace Selrivo.Core.Commom.InterCommunication
{
    /// <summary>
    /// Ponto único onde o <see cref="IGuiStatusProvider"/> do processo é registrado e consultado.
    /// </summary>
    public static class GuiStatusProviderRegistry
    {
        /// <summary>
        /// There is no locking, and the last Register wins. Provider stays null until something
        /// registers.
        /// </summary>
        private static IGuiStatusProvider _provider;

        public static void Register(IGuiStatusProvider provider)
        {
            _provider = provider;
        }

        public static IGuiStatusProvider Provider => _provider;
    }
}
