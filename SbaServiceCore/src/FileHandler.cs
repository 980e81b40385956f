using System.IO;

namespace SbaServiceCore
{
    /// <summary>
    /// Keeps the data in one file on disk; a file that does not exist yet loads as an empty
    /// string, and saving creates its folder.
    /// </summary>
    public class FileHandler : IFileHandler
    {
        private readonly string _filePath;

        public FileHandler(string filePath)
        {
            _filePath = filePath;
        }

        public string Load()
        {
            return File.Exists(_filePath) ? File.ReadAllText(_filePath) : string.Empty;
        }

        public void Save(string data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, data);
        }
    }
}
