/*
 * A delegate type for touch action handlers that receive a sender and a TouchActionEventArgs.
 */
using Microsoft.Maui.Controls;

namespace MauiRouteApp.Effects;

public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
