/*
 * Watches for stalled threads and sends rate-limited error alerts by mail. A thread registers with
 * Check(key, timeout) and refreshes its heartbeat with either Check overload. A dedicated thread,
 * started when the singleton is created, checks every 3 seconds for keys whose last heartbeat is
 * older than their timeout and hands each to NotifyException. NotifyException, also callable
 * directly, sends at most one mail per key per 60 minutes while the NotifyErrors setting is on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.ServiceApp.Operations;

public class ThreadsMonitor: SingletonPattern<ThreadsMonitor>
{
    /// <summary>
    /// Heartbeat per thread key: LastNotified is the last Check time and ExipationTime the allowed
    /// silence. It is locked on itself because Check callers and the watchdog thread use it at
    /// once.
    /// </summary>
    Dictionary<string, ThreadMonitor> _lastCheck = new();
    /// <summary>
    /// Guarded by its own lock: NotifyException can run from the watchdog thread and from callers at once.
    /// </summary>
    Dictionary<string, ThreadMonitor> _lastNotified = new();
    
    public class ThreadMonitor
    {
        public string Key { get; set; }
        public DateTime LastNotified { get; set; }
        public TimeSpan ExipationTime { get; set; }
        public int Count { get; set; }
        
    }
    protected override void OnCreate ()
    {
        base.OnCreate();
        // A foreground thread by default, so it keeps the process alive until Stop sets _stop; the
        // loop then ends within about 3 seconds.
        _thread = new Thread( Process );
        _thread.Start();
    }

    private Thread _thread;
    private bool _stop;

    void Process()
    {

        while (!_stop)
        {
            Thread.Sleep(3000);
            // Expired keys are collected under the lock and notified after it is released, so a
            // slow mail send does not hold up Check callers. A key stays expired on every pass
            // until its next Check, and NotifyException's hourly limit turns that into at most one
            // mail an hour.
            List<string> expirados = new List<string>();
            lock (_lastCheck)
            {
                foreach (var data in _lastCheck)
                {
                    if (DateTime.Now  - data.Value.LastNotified  > data.Value.ExipationTime)
                    {
                        expirados.Add(data.Key);
                    }
                }
            }
            foreach (var item in expirados)
            {
                NotifyException(item, new Exception("Thread is not responding"));
            }
           
        }
    }

    /// <summary>
    /// Registers a key with its timeout on the first call. Later calls only refresh the heartbeat
    /// and ignore the new timeout.
    /// </summary>
    internal void Check(string threadKey, TimeSpan timeSpan)
    {
        lock(_lastCheck)
        {
            if(_lastCheck.ContainsKey(threadKey))
            {
                _lastCheck[threadKey].LastNotified  = DateTime.Now;
                return;
            }
            _lastCheck[threadKey]=new ThreadMonitor
            {
                Key = threadKey,
                LastNotified = DateTime.Now,
                ExipationTime = timeSpan
                
            };
        }
    }
    
    internal void NotifyException(string threadKey, Exception e)
    {
        if (SingletonPattern<LanlaRiaConfig>.Instance.Settings.NotifyErrors == false)
            return;
        string text;
        lock (_lastNotified)
        {
            if (_lastNotified.ContainsKey(threadKey))
            {
                // A key notified less than 60 minutes ago is dropped without updating its time or
                // count. Example: a mail at 10:00 sets Count 1, a call at 10:30 returns here, and
                // a call at 11:05 sends with Count 2.
                if ((DateTime.Now - _lastNotified[threadKey].LastNotified).TotalMinutes <60)
                {
                    return;
                }
            }
            if (!_lastNotified.ContainsKey(threadKey))
            {
                _lastNotified[threadKey] = new ThreadMonitor
                {
                    Key = threadKey,
                    LastNotified = DateTime.Now,
                    Count = 1
                
                };
            }
            else
            {
                _lastNotified[threadKey].LastNotified = DateTime.Now;
                 _lastNotified[threadKey].Count ++;
            }
            
            
                        
            text =$"Erro em {threadKey} . Repetições: {_lastNotified[threadKey].Count} \n Exceção:\n {e.Message}";
        }
        
        // Send failures are only written to the console, so an alert problem never throws into the
        // watchdog loop or the caller.
        try
        {
            MailMessage mailMessage = new MailMessage() {
                From = new MailAddress("alertas@empresa.example"),
                Body = text,
            };
            mailMessage.To.Add(new MailAddress("alertas@empresa.example"));
            mailMessage.Subject = $"Erro do LanlaRia)";

            SmtpClient SmtpServer = new SmtpClient("smtplw.com.br")
            {
                Port = 587 ,         
                EnableSsl = true,
            };
            NetworkCredential  networkCredential = new NetworkCredential("SMTP_USER", "SMTP_PASSWORD") ;          
            SmtpServer.UseDefaultCredentials = false;
            SmtpServer.Credentials = networkCredential;
            SmtpServer.Send(mailMessage);
        }catch (Exception ee)
        {
            Console.WriteLine(ee.Message);
        }
       

    }
    
    internal void Stop()
    {
        _stop = true;
    }

    /// <summary>
    /// Refreshes only keys already registered with a timeout; an unknown key is ignored rather than
    /// added.
    /// </summary>
    internal void Check(string threadKey)
    {
        lock(_lastCheck)
        {
            if(_lastCheck.ContainsKey(threadKey))
            {
                _lastCheck[threadKey].LastNotified  = DateTime.Now;
            }
        }
    }
}
