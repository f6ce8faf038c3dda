/*
 * Runs one encryption or decryption from the command line: four arguments configure a Cryptograph,
 * its three events print to the console, and ProceedFile does the work.
 */
using System;
using System.Text;
using FileEncryptor;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Cryptograph crypto = new Cryptograph();
            // Any first argument other than "decrypt" selects Encrypt.
            crypto.Operation = args[0] == "decrypt" ? Cryptograph.OperationType.Decrypt : Cryptograph.OperationType.Encrypt;
            crypto.Key = Encoding.ASCII.GetBytes(args[1]);
            crypto.FileFrom = args[2];
            crypto.FileTo = args[3];
            crypto.ProgressChanged += percent => Console.WriteLine(percent + "%");
            crypto.Completed += () => Console.WriteLine("Done.");
            crypto.Exception += message => Console.WriteLine("Error: " + message);
            crypto.ProceedFile();
        }
    }
}
