using System;
using System.Collections.Generic;


namespace Scriptorium {
  // Class encapsulating an event source, like a browse view. Handlers are attached to the event source using
  // AddEventListener(), removed using RemoveEventListener(), and called when FireEvent() is executed.

  internal class EventSource {
    // Store 1) each event type; 2) each handler ID associated with the given event type; and 3) each handler associated
    // with each handler ID.
    private Dictionary<string, Dictionary<string, EventHandler<object>>> activeHandlers;


    // Constructor listing the event types this instance can handle.

    internal EventSource(params string[] eventTypes) {
      activeHandlers = new Dictionary<string, Dictionary<string, EventHandler<object>>>(eventTypes.Length);

      for (int i = 0; i < eventTypes.Length; i++) {
        activeHandlers.Add(eventTypes[i], new Dictionary<string, EventHandler<object>>());
      }
    }


    // Calls all handlers stored for the given event type.

    internal void FireEvent(string eventType, object targetObject, object eventParameter) {
      // An event type not given to the constructor throws KeyNotFoundException here, and the same
      // is true in the add and remove methods.
      Dictionary<string, EventHandler<object>> handler = activeHandlers[eventType];
      // Handlers are copied first, so a handler can add or remove listeners while the event is
      // firing without breaking the enumeration. Handlers removed during the event still receive
      // this event.
      var handlerValues = new List<EventHandler<object>>();

      foreach (var pair in handler) {
        handlerValues.Add(pair.Value);
      }

      for (int i = 0; i < handlerValues.Count; i++) {
        handlerValues[i](targetObject, eventParameter);
      }
    }


    // Stores the given handler in a list associated with the given event type (like ViewportChanged,
    // HtmlPageChanged, etc.). Allowed event types are passed in the constructor.

    internal void AddEventListener(string eventType, string handlerId, EventHandler<object> handler) {
      var handlers = activeHandlers[eventType];

      // Registering an ID that already exists replaces its handler instead of throwing, so each ID
      // has at most one handler per event type.
      if (handlers.TryGetValue(handlerId, out _)) {
        handlers.Remove(handlerId);
      }

      handlers.Add(handlerId, handler);
    }


    // Removes the handler with the given ID from the list of the given event type.

    internal void RemoveEventListener(string eventType, string handlerId) {
      var handlers = activeHandlers[eventType];

      // Removing an unknown ID does nothing.
      if (handlers.TryGetValue(handlerId, out _)) {
        handlers.Remove(handlerId);
      }
    }
  }
}
