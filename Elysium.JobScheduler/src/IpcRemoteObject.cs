/*
 * A first-in, first-out queue of argument lists shared between processes through .NET Remoting
 * over IPC. One process registers a server channel from CreateServerChannel and publishes the
 * object. Others get a proxy from GetRemoteObject and call AddCommand. The owner drains the queue
 * with Dequeue until it returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Elysium.JobScheduler
{
    /// <summary>
    /// IPC で公開されるコマンドキュー。後から起動した JobScheduler は引数を AddCommand で送り、
    /// 最初の JobScheduler が Dequeue で送られた順に取り出す。
    /// </summary>
    public class IpcRemoteObject : MarshalByRefObject
    {
        /// <summary>
        /// Makes the check for an existing client channel and the registration one step, so that
        /// concurrent callers do not both register.
        /// </summary>
        private static readonly object ChannelLock = new object();

        private readonly Queue<List<string>> _queue = new Queue<List<string>>();

        /// <summary>
        /// コマンド (起動時の引数一式) をキューの末尾に追加する
        /// </summary>
        public void AddCommand(List<string> args)
        {
            // Remote calls can arrive on several threads at once, so both queue operations lock
            // the queue itself.
            lock (_queue)
            {
                _queue.Enqueue(args);
            }
        }

        /// <summary>
        /// キューの先頭のコマンドを取り出す。空なら null
        /// </summary>
        public List<string> Dequeue()
        {
            lock (_queue)
            {
                return _queue.Count > 0 ? _queue.Dequeue() : null;
            }
        }

        /// <summary>
        /// portName を名前とするサーバーチャンネルを作成する (登録は呼び出し側)
        /// </summary>
        public static IChannel CreateServerChannel(string portName)
        {
            return new IpcServerChannel(portName);
        }

        /// <summary>
        /// ipc://portName/queue に公開されたオブジェクトのプロキシを取得する。
        /// クライアントチャンネルは、登録済みのものがなければ一度だけ登録する。
        /// </summary>
        public static IpcRemoteObject GetRemoteObject(string portName)
        {
            lock (ChannelLock)
            {
                if (!ChannelServices.RegisteredChannels.Any(channel => channel is IpcClientChannel || channel is IpcChannel))
                    ChannelServices.RegisterChannel(new IpcClientChannel(), true);
            }
            // The server must publish the object under the name "queue" on the same port name; the
            // proxy is made without contacting it.
            return (IpcRemoteObject)Activator.GetObject(typeof(IpcRemoteObject), $"ipc://{portName}/queue");
        }

        /// <summary>
        /// 無期限のリース: 公開中のキューが回収されないようにする
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
