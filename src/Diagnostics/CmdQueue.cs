using System;
using System.Collections.Generic;
using System.Threading;


namespace NetSpot.Deployment.Diagnostics {
    /// <summary>
    /// Представляет очередь команд, выполняемых в специальном потоке.
    /// </summary>
    internal sealed class CmdQueue : IDisposable {
        /// <summary>
        /// Once set, the performer thread has been interrupted and the reference dropped; a second
        /// Dispose does nothing.
        /// </summary>
        private bool m_IsDisposed;
        private Thread m_Performer;
        private Queue<ICmd> m_Cmds;
        private object m_SyncRoot;
        /// <summary>
        /// True while the performer is running a command or has not yet reached its first wait;
        /// Wait relies on it so that a command already dequeued but still running is waited for
        /// too.
        /// </summary>
        private bool m_IsBusy;


        /// <summary>
        /// Возвращает количество непрочитанных команд.
        /// </summary>
        public int Count {
            get {
                try {
                    Monitor.Enter(m_SyncRoot);

                    return (m_Cmds.Count);
                } finally {
                    Monitor.Exit(m_SyncRoot);
                }
            }
        }


        /// <summary>
        /// Инициализирует новый экземпляр и запускает очередь.
        /// </summary>
        public CmdQueue() {
            m_IsDisposed = false;

            // A background thread, so an undisposed queue never keeps the process alive on exit.
            m_Performer = new Thread(new ThreadStart(this.Run));
            m_Performer.Name = "CmdQueuePerformer";
            m_Performer.IsBackground = true;

            m_Cmds = new Queue<ICmd>(5);
            m_SyncRoot = new object();
            // Starts as busy so that a Wait called before the performer first takes the lock still
            // blocks until the performer reports idle.
            m_IsBusy = true;

            m_Performer.Start();
        }
        /// <summary>
        /// Останавливает очередь, освобождает ресурсы, связанные с потоком.
        /// </summary>
        public void Dispose() {
            if (!m_IsDisposed) {
                // Interrupt is only delivered when the performer blocks or is waiting; a running
                // command that blocks stops there, one that doesn't finishes first, and commands
                // still queued are dropped.
                m_Performer.Interrupt();
                m_Performer = null;

                m_IsDisposed = true;
            }
        }

        /// <summary>
        /// добавляет команду без параметров в очередь.
        /// </summary>
        /// <param name="action">Делегат, который должен быть вызван.</param>
        /// <exception cref="ArgumentNullException">Значение <paramref name="action"/> — пустая ссылка.</exception>
        public void Enqueue(Action action) {
            if (action == null) {
                throw (new ArgumentNullException("action", "The parameter value is null."));
            }

            try {
                Monitor.Enter(m_SyncRoot);
                ICmd cmd = new Cmd(action);

                m_Cmds.Enqueue(cmd);

                // Wakes the performer if it is waiting on an empty queue; Wait callers are woken
                // too but loop back because the count is now above zero.
                Monitor.Pulse(m_SyncRoot);
            } finally {
                Monitor.Exit(m_SyncRoot);
            }
        }
        /// <summary>
        /// добавляет команду с одним аргументом в очередь.
        /// </summary>
        /// <typeparam name="T">Тип аргумента.</typeparam>
        /// <param name="action">Делегат, который должен быть вызван.</param>
        /// <param name="argument">Аргумент делегата.</param>
        /// <exception cref="ArgumentNullException">Значение <paramref name="action"/> — пустая ссылка.</exception>
        public void Enqueue<T>(Action<T> action, T argument) {
            if (action == null) {
                throw (new ArgumentNullException("action", "The parameter value is null."));
            }

            try {
                Monitor.Enter(m_SyncRoot);
                ICmd cmd = new Cmd<T>(action, argument);

                m_Cmds.Enqueue(cmd);

                Monitor.Pulse(m_SyncRoot);
            } finally {
                Monitor.Exit(m_SyncRoot);
            }
        }

        /// <summary>
        /// Блокирует вызывающий поток, пока состояние очереди установлено 'занято' и есть хоть 1 команда в очереди.
        /// </summary>
        public void Wait() {
            try {
                Monitor.Enter(m_SyncRoot);

                // Loops rather than waiting once, because pulses from Enqueue also wake this
                // thread while work is still pending.
                while ((m_Cmds.Count > 0) || m_IsBusy) {
                    Monitor.Wait(m_SyncRoot);
                }
            } finally {
                Monitor.Exit(m_SyncRoot);
            }
        }


        /// <summary>
        /// Выполняется в фоновом потоке, обрабатывает очередь.
        /// </summary>
        private void Run() {
            // The lock is held for the whole loop and released only while waiting or while running
            // a command, so Enqueue can add work during a long command.
            bool isLocked = false;

            try {
                Monitor.Enter(m_SyncRoot, ref isLocked);

                while (true) {
                    if (m_Cmds.Count == 0) {
                        m_IsBusy = false;
                        // PulseAll releases every thread blocked in Wait once the queue has
                        // drained and nothing is running.
                        Monitor.PulseAll(m_SyncRoot);

                        Monitor.Wait(m_SyncRoot); // Ожидание команды для обработки.

                        m_IsBusy = true;
                    } else {
                        ICmd cmd = m_Cmds.Dequeue();

                        // The lock is released before the command runs so a command that enqueues
                        // into this same queue does not deadlock.
                        Monitor.Exit(m_SyncRoot);
                        isLocked = false;
                        try {
                            // Exceptions from a command are swallowed so one failing command
                            // cannot stop the performer thread; an interrupt from Dispose stops it.
                            cmd.Do();
                        } catch (ThreadInterruptedException) {
                            throw;
                        } catch (Exception) {
                        }
                        // Re-entered before looping so the count check and Dequeue above always
                        // run under the lock.
                        Monitor.Enter(m_SyncRoot, ref isLocked);
                    }
                }
            } catch (ThreadInterruptedException) {
                return;
            } finally {
                // Reached on interrupt while waiting, while running a command or while re-entering
                // the lock; the lock is let go only where it is held.
                if (isLocked) {
                    Monitor.Exit(m_SyncRoot);
                }
            }
        }

        #region Вложенный класс: Cmd
        /// <summary>
        /// Представляет вызов делегата <see cref="Action"/> без аргументов.
        /// </summary>
        private class Cmd : ICmd {
            private Action m_Action;


            /// <summary>
            /// Инициализирует новый экземпляр с указанным делегатом.
            /// </summary>
            /// <param name="action">Делегат, вызываемый методом <see cref="Cmd.Do"/>.</param>
            /// <exception cref="ArgumentNullException">Значение <paramref name="action"/> — пустая ссылка.</exception>
            public Cmd(Action action) {
                if (action == null) {
                    throw (new ArgumentNullException("action", "The parameter value is null."));
                }

                m_Action = action;
            }

            /// <see cref="ICmd.Do"/>
            public void Do() {
                m_Action();
            }
        }
        #endregion
        #region Вложенный класс: Cmd<T>
        /// <summary>
        /// Представляет вызов делегата <see cref="Action{T}"/> с одним аргументом.
        /// </summary>
        /// <typeparam name="T">Тип аргумента делегата.</typeparam>
        private class Cmd<T> : ICmd {
            private Action<T> m_Action;
            private T m_Argument;


            /// <summary>
            /// Инициализирует новый экземпляр с указанными делегатом и аргументом.
            /// </summary>
            /// <param name="action">Делегат, вызываемый методом <see cref="Cmd.Do"/>.</param>
            /// <param name="argument">Аргумент делегата, передаваемого методу <see cref="Cmd.Do"/>.</param>
            /// <exception cref="ArgumentNullException">Значение <paramref name="action"/> — пустая ссылка.</exception>
            public Cmd(Action<T> action, T argument) {
                if (action == null) {
                    throw (new ArgumentNullException("action", "The parameter value is null."));
                }

                m_Action = action;
                m_Argument = argument;
            }

            /// <see cref="ICmd.Do"/>
            public void Do() {
                m_Action(m_Argument);
            }
        }
        #endregion
        #region Вложенный интерфейс: ICmd
        private interface ICmd {
            void Do();
        }
        #endregion
    }
}
