/*
 * Ties this process to a named mutex that another process must already have created. The
 * constructor starts a background thread that opens that mutex and blocks until it can acquire it.
 * That happens when the holder releases it or exits. The thread then releases and closes the mutex
 * and raises OnHangerQuit. If no mutex with that name exists, the thread throws
 * InvalidOperationException. Because that exception is raised on the thread and not in the
 * constructor, the constructor's caller cannot catch it.
 */
using System;
using System.Threading;

namespace Selrivo.Core.Commom.Management
{
    public class InterProcHookClient : IDisposable
    {
        private readonly Thread _hangerThread;
        private Mutex _hangerMutex;
        private readonly string _mutexName;

        public event EventHandler OnHangerQuit;

        public InterProcHookClient(string mutexName)
        {
            Console.WriteLine("Mutex merda :" + mutexName);
            // Checked before the thread starts, so HangerOp never opens a null name.
            if (mutexName == null)
            {
                throw new ArgumentNullException("mutexName");
            }
            _mutexName = mutexName;
            _hangerThread = new Thread(HangerOp);
            _hangerThread.Name = "_hangerThread";
            // Em segundo plano: a espera pelo mutex não segura o processo quando o aplicativo sai.
            _hangerThread.IsBackground = true;
            _hangerThread.Start();
        }

        private void HangerOp()
        {
            Console.WriteLine("HangerOp 1");
            try
            {
                Console.WriteLine("_mutexName: " + _mutexName);
                // OpenExisting throws WaitHandleCannotBeOpenedException when no mutex has this
                // name; that case is handled by the outer catch.
                using ((_hangerMutex = Mutex.OpenExisting(_mutexName)))
                {
                    if (_hangerMutex == null)
                    {
                        Console.WriteLine("_hangerMutex == null");
                        throw new InvalidOperationException("O aplicativo foi aberto sem seu inicializador.(HangerOp)");
                    }
                    try
                    {
                        Console.WriteLine("HangerOp 2");
                        // If the holder exits without releasing, WaitOne throws
                        // AbandonedMutexException, but this thread still owns the mutex, so the
                        // ReleaseMutex in finally is valid in both paths.
                        _hangerMutex.WaitOne(); // this statement stops the thread
                    }
                    catch (AbandonedMutexException) { }
                    finally
                    {
                        Console.WriteLine("HangerOp 3");
                        // Releasing before Close keeps this thread from leaving the mutex owned
                        // when the handle goes away.
                        _hangerMutex.ReleaseMutex();
                        _hangerMutex.Close();
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Console.WriteLine("HangerOp 4");
                throw new InvalidOperationException("O aplicativo foi aberto sem seu inicializador.");
            }
            GC.Collect();
            // Handlers run on the background thread, not on the thread that created this object.
            if (OnHangerQuit != null)
            {
                OnHangerQuit(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Join does not signal the thread to stop, so Dispose blocks until the mutex has been
            // acquired and the event handlers have returned.
            _hangerThread.Join();
        }
    }
}
