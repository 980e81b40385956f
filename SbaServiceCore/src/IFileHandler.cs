/*
 * Loads and saves one whole data string through a single storage abstraction.
 */
namespace SbaServiceCore
{
    public interface IFileHandler
    {
        string Load();
        void Save(string data);
    }
}
