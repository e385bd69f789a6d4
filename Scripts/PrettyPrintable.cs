/*
 * PrettyPrint takes a SerializationType that defaults to All. ISubscriber exposes a settable list
 * of unsubscribe actions.
 */
using System.Collections.Generic;
using PelnoRo;

public interface IPrettyPrintable
{
    string PrettyPrint(SerializationType serializationType = SerializationType.All);
}

public interface ISubscriber
{
    List<System.Action> UnsubscribeActions { get; set; }
}
