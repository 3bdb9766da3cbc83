/*
 * Declares one delegate type for elapsed events that takes a sender object and its arguments.
 */
using System;

namespace Norvinia.DateAndTime {

  public delegate void ElapsedEventHandler(Object obj, ElapsedEventArgs args);

}
