using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace GenLib.Utils
{
	//==============================================================
	public static class EventHelper
	{
		/// <summary>
		/// Clears every event of the object, declared on its class or on a base class.
		/// </summary>
		public static void RemoveAllEventHandlers(object publisher)
		{
			foreach (FieldInfo field in GetEventFields(publisher))
			{
				field.SetValue(publisher, null);
			}
		}
		//--------------------------------------------------------------
		/// <summary>
		/// Removes from the publisher's events only the handlers whose target is the subscriber.
		/// </summary>
		public static void RemoveAllEventHandlersdSubscribedBySubscriber(this object publisher, object subscriber)
		{
			foreach (FieldInfo field in GetEventFields(publisher))
			{
				Delegate handlers = (Delegate)field.GetValue(publisher);
				if (handlers == null)
					continue;
				foreach (Delegate handler in handlers.GetInvocationList())
				{
					if (handler.Target == subscriber)
						handlers = Delegate.Remove(handlers, handler);
				}
				field.SetValue(publisher, handlers);
			}
		}
		//--------------------------------------------------------------
		/// <summary>
		/// The delegate fields behind the object's field-like events.
		/// </summary>
		private static IEnumerable<FieldInfo> GetEventFields(object publisher)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type type = publisher.GetType(); type != null; type = type.BaseType)
			{
				foreach (EventInfo info in type.GetEvents(flags))
				{
					FieldInfo field = type.GetField(info.Name, flags);
					if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
						yield return field;
				}
			}
		}
	}

	//==============================================================
	public static class ThreadMarshaller
	{
		/// <summary>
		/// Raises the event on the UI thread (the thread of the first open form); with no form, as
		/// in a console, or when already on that thread, raises it directly.
		/// </summary>
		public static void InvokeOnMainThread(Delegate handler, object sender, EventArgs args)
		{
			if (handler == null)
				return;
			Form mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (mainForm != null && mainForm.IsHandleCreated && mainForm.InvokeRequired)
			{
				mainForm.BeginInvoke(handler, sender, args);
			}
			else
			{
				handler.DynamicInvoke(sender, args);
			}
		}
	}
}
