/*
 * Runs queued jobs one after another per key, each key with its own FIFO queue and one worker
 * thread draining it at a time, while different keys run in parallel. AddTask enqueues under the
 * _Tasks lock and then starts a worker if the key has none alive. The worker pulls jobs through
 * GetTask until its queue is empty, then removes itself from _Threads and exits. Queues are kept
 * once created, so a later task for the same key reuses the same queue object.
 */
using KKMCommon.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace KKMLib.Logic
{
    public static class TaskQueue
    {
        /// <summary>
        /// One worker per key; the worker itself removes its entry when its queue runs dry.
        /// </summary>
        static Dictionary<string, Thread> _Threads = new Dictionary<string, Thread>();
        static Dictionary<string, Queue<Func<bool>>> _Tasks = new Dictionary<string, Queue<Func<bool>>>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static int AllQueuesSize
        {
            get
            {
                lock (_Tasks)
                {
                    // Counts jobs still waiting, not the one running, because GetTask dequeues
                    // before a job runs. Example: queues holding 2 and 3 jobs give 5.
                    return _Tasks.Sum(o => o.Value.Count);
                }
            }
        }

        public static void AddTask(string threadId, Func<bool> task)
        {
            LoggerModel.Create(LogLevel.Debug, $"Задача очереди сообщений - добавлена задача в поток (принтера): {threadId}");
            lock (_Tasks)
            {
                if (!_Tasks.ContainsKey(threadId))
                    _Tasks[threadId] = new Queue<Func<bool>>();
                 _Tasks[threadId].Enqueue(task);
            }

            lock (_Threads)
            {
                // The thread is restarted when it is dead or gone. A worker that finds its queue
                // empty leaves the list under the queue lock, so it never misses a task added here.
                if (!_Threads.ContainsKey(threadId) || !_Threads[threadId].IsAlive)
                {
                    _Threads[threadId] = new Thread(WorkThread);
                    // The worker receives the queue object itself rather than the key; GetTask
                    // finds the key again by reference.
                    _Threads[threadId].Start(_Tasks[threadId]);
                }
            }
        }

        private static void WorkThread(object queue)
        {
            LoggerModel.Create(LogLevel.Debug, $"Задача очереди сообщений - запуск потока");
            Queue<Func<bool>> tasks = (Queue<Func<bool>>)queue;
            Func<bool> task;
            while ((task = GetTask(tasks)) != null)
            {
                // The bool result is ignored; a job that throws is logged and the next one runs.
                try
                {
                    task();
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(LogLevel.Error, $"Задача очереди сообщений - ошибка выполнения задачи: {ex}");
                }
            }
            LoggerModel.Create(LogLevel.Debug, $"Задача очереди сообщений - остановка потока");
        }

        static Func<bool> GetTask(Queue<Func<bool>> tasks)
        {
            lock (_Tasks)
            {
                if (tasks.Count > 0)
                    return tasks.Dequeue();
                // Locks are nested here only, in the order _Tasks then _Threads. AddTask takes the
                // two locks one after the other, never nested, so the two paths never wait on each
                // other in opposite order.
                lock (_Threads)
                    _Threads.Remove(_Tasks.First(o => o.Value == tasks).Key);
                return null;
            }
        }
    }
}
