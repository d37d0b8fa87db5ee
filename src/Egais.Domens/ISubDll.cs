namespace Egais.Domens
{
    // общий интерфейс DLL для сервиса и домена "DLL"
    public interface ISubDll
    {
        string Start();
        void Stop();
        /// <summary>
        /// Blank means no update; otherwise a file path to install.
        /// </summary>
        string Check();
    }
}
