/*
 * Encrypts or decrypts one file into another with Rijndael, reading the source in chunks and
 * reporting progress through events. Callers set FileFrom, FileTo, Operation and Key (and
 * optionally BlockSize and KeySize), then call ProceedFile, which runs synchronously and does all
 * the work in one pass. Exactly one of Completed or Exception is raised per call, and
 * ProgressChanged may fire several times before either. A failed run deletes the partly written
 * output file.
 */
using Microsoft.VisualBasic;
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

namespace FileEncryptor
{
    public class Cryptograph
    {
        /// <summary>
        /// Defaults are a 1024-byte read chunk and a 128-bit key size. Key has no default and must
        /// be set before ProceedFile.
        /// </summary>
        public Cryptograph()
        {
            _block = 1024;
            _keySize = 128;
        }
        public event CompletedEventHandler Completed
        {
            // Synchronized accessors lock on this instance, so handlers can be added and removed
            // from several threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add 
            { 
                CompletedEvent = (CompletedEventHandler) System.Delegate.Combine(CompletedEvent, value); 
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove 
            { 
                CompletedEvent = (CompletedEventHandler) System.Delegate.Remove(CompletedEvent, value); 
            }
        }
        
        public delegate void CompletedEventHandler();
        private CompletedEventHandler CompletedEvent;
        
        public event ProgressChangedEventHandler ProgressChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add 
            { 
                ProgressChangedEvent = (ProgressChangedEventHandler) System.Delegate.Combine(ProgressChangedEvent, value); 
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove 
            { 
                ProgressChangedEvent = (ProgressChangedEventHandler) System.Delegate.Remove(ProgressChangedEvent, value); 
            }
        }
        /// <summary>
        /// Receives a whole percentage from 0 to 100, floored, and is only raised when that value
        /// changes.
        /// </summary>
        public delegate void ProgressChangedEventHandler(int Percent);
        private ProgressChangedEventHandler ProgressChangedEvent;
        
        public event ExceptionEventHandler Exception
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add 
            { 
                ExceptionEvent = (ExceptionEventHandler) System.Delegate.Combine(ExceptionEvent, value); 
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove 
            { 
                ExceptionEvent = (ExceptionEventHandler) System.Delegate.Remove(ExceptionEvent, value); 
            }
        }
        
        /// <summary>
        /// Receives only the exception message, not the exception itself.
        /// </summary>
        public delegate void ExceptionEventHandler(string Description);
        private ExceptionEventHandler ExceptionEvent;
        private string _fileFrom;
        public string FileFrom
        {
            get
            {
                return _fileFrom;
            }
            set
            {
                _fileFrom = value;
            }
        }

        private string _fileTo;
        public string FileTo
        {
            get
            {
                return _fileTo;
            }
            set
            {
                _fileTo = value;
            }
        }

        public enum OperationType
        {
            Encrypt,
            Decrypt
        }

        private OperationType _operation;
        public OperationType Operation
        {
            get
            {
                return _operation;
            }
            set
            {
                _operation = value;
            }
        }

        private byte[] _key;
        public byte[] Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }

        /// <summary>
        /// Number of bytes read and written per loop step in ProceedFile. It only sets the chunk
        /// size and is unrelated to the cipher's own block size.
        /// </summary>
        private int _block;
        public int BlockSize
        {
            get
            {
                return _block;
            }
            set
            {
                _block = value;
            }
        }

        private int _keySize;
        public int KeySize
        {
            get
            {
                return _keySize;
            }
            set
            {
                _keySize = value;
            }
        }

        public void ProceedFile()
        {
            ICryptoTransform Transform;
            FileStream source = null;
            FileStream target = null;
            CryptoStream stream;
            RijndaelManaged Algorithm = new RijndaelManaged();
            int lastpercent = 0;

            try
            {
                
                // Setting Key after KeySize means the key array's length must be one Rijndael
                // accepts; otherwise the setter throws and the outer catch reports it through
                // Exception.
                Algorithm.KeySize = _keySize;
                Algorithm.Key = _key;
                // Both modes use the same IV, which is what lets a file encrypted here be
                // decrypted here with the same key.
                Algorithm.IV = Encoding.ASCII.GetBytes("1234567890123456");
                if (_operation == OperationType.Encrypt)
                {
                    Transform = Algorithm.CreateEncryptor();
                }
                else
                {
                    Transform = Algorithm.CreateDecryptor();
                }
                // FileMode.Create already truncates an existing file; the output is created before
                // the source is opened, which is why the inner catch must remove it.
                target = new FileStream(_fileTo, FileMode.Create, FileAccess.Write);
                target.SetLength(0);
                stream = new CryptoStream(target, Transform, CryptoStreamMode.Write);
                try
                {
                    byte[] PlainBytes;
                    source = new FileStream(_fileFrom, FileMode.Open, FileAccess.Read);

                    {
                        long i = 0;
                        checked
                        {
                            long loopTo = source.Length - 1L;
                            // Walks offsets 0, _block, 2*_block… while below the source length.
                            // For a 2500-byte file with 1024-byte chunks, it reads 1024, 1024,
                            // then 2500 % 1024 = 452 bytes. An empty file skips the loop, so only
                            // the final padding is written.
                            for (i = 0; _block >= 0 ? i <= loopTo : i >= loopTo; i += _block)
                            {
                                // A file whose length is an exact multiple of _block always takes
                                // this branch, so the remainder branch never creates a zero-length
                                // array.
                                if ((i + _block) <= source.Length)
                                {
                                    PlainBytes = new byte[_block];
                                    source.Read(PlainBytes, 0, _block);
                                }
                                else
                                {
                                    PlainBytes = new byte[(int)(source.Length % _block)];
                                    source.Read(PlainBytes, 0, (int)(source.Length % _block));
                                }
                                stream.Write(PlainBytes, 0, PlainBytes.Length);
                                // Percent is computed from bytes processed so far and floored by
                                // Conversion.Int. For the 2500-byte example, it gives 40, 81 and
                                // then 100.
                                if (lastpercent != Conversion.Int(unchecked((i + PlainBytes.Length) / (double)source.Length * 100.0)))
                                {
                                    lastpercent = (int)Conversion.Int(unchecked((i + PlainBytes.Length) / (double)source.Length * 100.0));
                                    if (ProgressChangedEvent != null)
                                        ProgressChangedEvent(lastpercent);
                                }
                            }
                        }
                    }

                    // Closing the CryptoStream writes the final padded block. On decrypt, a wrong
                    // key usually fails here, still inside the inner try, so the output is
                    // deleted.
                    stream.Close();
                    source.Close();
                }
                catch (Exception)
                {
                    target.Close();
                    // Nulling target keeps the finally block from closing it a second time.
                    target = null;
                    File.Delete(_fileTo); 
                    if (source != null)
                        source.Close();
                    // Rethrowing hands the error to the outer catch, so Completed is not raised
                    // and Exception reports the message.
                    throw;
                }
                if (CompletedEvent != null)
                    CompletedEvent();
            }
            catch (Exception ex)
            {
                if (ExceptionEvent != null)
                    ExceptionEvent(ex.Message);
            }
            finally
            {
                
                // Only reached with a non-null target on success or on errors thrown before the
                // inner try, such as an invalid key or an unopenable output path.
                if (target != null)
                    target.Close();
            }
        }
    }
}
