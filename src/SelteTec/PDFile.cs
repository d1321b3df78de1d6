/*
 * Wraps an open FileStream so a Register can hold it as tFile.
 */
using System.IO;

namespace SelteTec
{
    public class PDFile
    {
        public FileStream handle;

        public PDFile(FileStream fs)
        {
            handle = fs;
        }



    }
}
