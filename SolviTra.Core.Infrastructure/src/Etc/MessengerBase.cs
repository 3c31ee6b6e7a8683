/*
 * Delivers messages to handlers registered per message type, keyed by the generic argument rather
 * than the runtime type. A message published as a base type or interface therefore reaches only
 * handlers subscribed under that same type argument. Subscribe creates a type's handler list on
 * first use, Publish invokes it and Unsubscribe removes from it.
 */
using System;
using System.Collections.Generic;

using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure.Etc
{
    public abstract class MessengerBase
    {
        public interface IMessage { }

        public delegate void MessageEventHandler<TMessage>(TMessage message) where TMessage : MessengerBase.IMessage;

        /// <summary>
        /// Values are held as object because each list has a different delegate type; the pattern
        /// matches below cast them back.
        /// </summary>
        private Dictionary<Type, object> EventHandlerMap { get; } = new ();

        public bool Publish <TMessage>(TMessage message) where TMessage : MessengerBase.IMessage
        {
            // False means no handler was ever subscribed for this type; a list emptied by
            // Unsubscribe still yields true.
            if (false == this.EventHandlerMap.TryGetValue(typeof(TMessage), out var eventHandlerObj)
                || eventHandlerObj is not List<MessageEventHandler<TMessage>> eventHandlers)
            {
                return false;
            }

            // Handlers run in subscription order on the caller's thread. An exception is logged
            // and the remaining handlers still run. A copy is walked, so a handler may subscribe or
            // unsubscribe while the message is delivered.
            foreach (var eventHandler in eventHandlers.ToArray())
            {
                try
                {
                    eventHandler(message);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(MessengerBase)}.{nameof(Publish)}: 이벤트 처리 중 예외 발생\n\n{ex.Message}\n\n{ex.InnerException?.Message}", ex);
                }
            }

            return true;
        }

        public bool Subscribe<TMessage>(MessageEventHandler<TMessage> messageEventHandler) where TMessage : MessengerBase.IMessage
        {
            if (false == this.EventHandlerMap.TryGetValue(typeof(TMessage), out var eventHandlerObj)
                || eventHandlerObj is not List<MessageEventHandler<TMessage>> eventHandlers)
            {
                // Reached only for a missing key, since this class alone writes the map and always
                // stores the list type matching its key.
                eventHandlers = new List<MessageEventHandler<TMessage>>();
                this.EventHandlerMap[typeof(TMessage)] = eventHandlers;
            }

            // Duplicates are kept, so a handler added twice runs twice per message and needs two
            // Unsubscribe calls.
            eventHandlers.Add(messageEventHandler);

            return true;
        }

        public bool Unsubscribe<TMessage>(MessageEventHandler<TMessage> messageEventHandler) where TMessage : MessengerBase.IMessage
        {
            if (false == this.EventHandlerMap.TryGetValue(typeof(TMessage), out var eventHandlerObj)
                || eventHandlerObj is not List<MessageEventHandler<TMessage>> eventHandlers)
            {
                return false;
            }

            return eventHandlers.Remove(messageEventHandler);
        }
    }
}
