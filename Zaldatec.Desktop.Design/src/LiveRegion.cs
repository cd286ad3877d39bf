/*
 * Setting Announce on a TextBlock marks it as a polite live region. While the TextBlock is loaded,
 * its Text is watched through a property descriptor, and each change raises LiveRegionChanged so
 * assistive tools read the new text. Loaded and Unloaded attach and detach that watcher, and
 * Announce set to false removes it. Elements other than TextBlock are ignored.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Zaldatec.Desktop.Design.Controls;

public static class LiveRegion
{
    public static readonly DependencyProperty AnnounceProperty =
        DependencyProperty.RegisterAttached("Announce", typeof(bool), typeof(LiveRegion),
            new PropertyMetadata(false, OnAnnounceChanged));

    /// <summary>
    /// Records whether Raise is currently subscribed, so subscriptions added by Listen and removed
    /// later stay paired.
    /// </summary>
    private static readonly DependencyProperty ListeningProperty =
        DependencyProperty.RegisterAttached("Listening", typeof(bool), typeof(LiveRegion), new PropertyMetadata(false));

    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    public static bool GetAnnounce(DependencyObject d) => (bool)d.GetValue(AnnounceProperty);
    public static void SetAnnounce(DependencyObject d, bool value) => d.SetValue(AnnounceProperty, value);

    private static void OnAnnounceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
            text.Loaded += OnLoaded;
            text.Unloaded += OnUnloaded;
            // Loaded has already fired for an element in the tree, so the watcher starts here
            // instead of waiting for the next load.
            if (text.IsLoaded)
            {
                Listen(text, true);
            }
        }
        else
        {
            text.Loaded -= OnLoaded;
            text.Unloaded -= OnUnloaded;
            Listen(text, false);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Listen((TextBlock)sender, true);
    private static void OnUnloaded(object sender, RoutedEventArgs e) => Listen((TextBlock)sender, false);

    private static void Listen(TextBlock text, bool on)
    {
        // Makes Listen idempotent: a repeated Loaded adds no second handler, and Unloaded without
        // a subscription removes nothing.
        if ((bool)text.GetValue(ListeningProperty) == on)
        {
            return;
        }

        text.SetValue(ListeningProperty, on);
        if (on)
        {
            TextDescriptor.AddValueChanged(text, Raise);
        }
        else
        {
            TextDescriptor.RemoveValueChanged(text, Raise);
        }
    }

    private static void Raise(object? sender, EventArgs e)
    {
        if (sender is not TextBlock text)
        {
            return;
        }

        // Creates a peer when none exists yet, so the event can still be raised before any
        // automation client has asked for one.
        var peer = UIElementAutomationPeer.FromElement(text) ?? UIElementAutomationPeer.CreatePeerForElement(text);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
