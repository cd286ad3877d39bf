using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PrivoRix.AdminUi;

// Regência de movimento do painel.
//
// Em vez de uma troca seca, cada elemento do painel entra num degrau curto e desacelerado. Um fade
// rápido não se percebe; um degrau de 8 px ou uma escala quase 1 sim: o objeto parece vir até o
// número em vez de ser trocado por ele.
//
// Duas apresentações, escolhidas pelo elemento:
//  - Appear: o próprio elemento desliza (ou escala) + aparece ao ficar visível.
//  - Cascade: varre um ItemsControl — cada card entra um degrau depois do irmão de cima.
//
// Tudo respeita o aviso de movimento reduzido do Windows e a varredura só roda logo depois de a
// lista ficar pronta — senão ela re-disparava a cada sincronia de fundo.
public static class Motion
{
    /// <summary>
    /// Decelerating ease: the step covers most of its distance early and settles slowly into the
    /// final value.
    /// </summary>
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// Follows the Windows client-area animation setting; when it is off, Play returns before
    /// touching any transform, so elements show at full opacity with no offset.
    /// </summary>
    private static bool Enabled => SystemParameters.ClientAreaAnimation;

    // Hora em que a lista ficou pronta: a cascata só anima nos 900ms seguintes.
    private static DateTime _listLoadedAt = DateTime.MinValue;
    /// <summary>
    /// Call this right after a list finishes loading; cascades on cards loaded within the next
    /// 900ms animate, and later ones appear without motion.
    /// </summary>
    public static void ListLoaded() => _listLoadedAt = DateTime.UtcNow;

    // ---- Appear ----------------------------------------------------------------------------

    public static readonly DependencyProperty AppearProperty =
        DependencyProperty.RegisterAttached("Appear", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnAppearChanged));

    public static bool GetAppear(DependencyObject d) => (bool)d.GetValue(AppearProperty);
    public static void SetAppear(DependencyObject d, bool value) => d.SetValue(AppearProperty, value);

    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.RegisterAttached("Scale", typeof(bool), typeof(Motion), new PropertyMetadata(false));

    public static bool GetScale(DependencyObject d) => (bool)d.GetValue(ScaleProperty);
    public static void SetScale(DependencyObject d, bool value) => d.SetValue(ScaleProperty, value);

    private static void OnAppearChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only reacts to the switch to true; setting it back to false leaves the handlers
        // attached, and setting it to true twice attaches them twice.
        if (d is not FrameworkElement el || e.NewValue is not true) return;

        // Aparece ao ficar visível, e no Loaded se já estava visível ao ligar.
        el.IsVisibleChanged += (_, v) => { if (v.NewValue is true) Play(el); };
        // Loaded is only hooked when the element is already visible at attach time; otherwise the
        // first IsVisibleChanged to true plays it.
        if (el.IsVisible) el.Loaded += (_, _) => Play(el);
    }

    // ---- Cascade (stagger entre irmãos) ----------------------------------------------------

    public static readonly DependencyProperty CascadeProperty =
        DependencyProperty.RegisterAttached("Cascade", typeof(bool), typeof(Motion),
            new PropertyMetadata(false, OnCascadeChanged));

    public static bool GetCascade(DependencyObject d) => (bool)d.GetValue(CascadeProperty);
    public static void SetCascade(DependencyObject d, bool value) => d.SetValue(CascadeProperty, value);

    // Cada card ganha um delay pela sua posição. Só nos 11 primeiros — depois disso o resto já
    // aparece inteiro, e uma cascata longa demora mais que a atenção.
    private static void OnCascadeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el || e.NewValue is not true) return;

        // The window check runs at Loaded, not at attach, so containers recycled or realized later
        // by scrolling outside the 900ms window stay static.
        el.Loaded += (_, _) =>
        {
            // Fora da janela de carga da lista não anima: é sincronia de fundo.
            if (DateTime.UtcNow - _listLoadedAt > TimeSpan.FromMilliseconds(900)) return;

            var index = IndexOf(el);
            // Index 10 is the eleventh card and starts at 350ms; later cards return without
            // animating, so they render immediately in their final state.
            if (index > 10) return; // depois do décimo primeiro já é o fim do baralho; não chega

            // 35ms per position: index 0 starts at once, index 4 waits 140ms, index 10 waits
            // 350ms.
            Play(el, index * 35);
        };
    }

    /// <summary>Posição do card no ItemsControl que o hospeda (0 fora de um).</summary>
    private static int IndexOf(FrameworkElement el)
    {
        // Sobe até o ContentPresenter do item: é ele que pertence ao ItemsControl.
        DependencyObject? cur = el;
        // Stops at the first ContentPresenter on the way up, which assumes the card has no nearer
        // ContentPresenter of its own inside the item template.
        while (cur is not null && cur is not System.Windows.Controls.ContentPresenter)
            cur = VisualTreeHelper.GetParent(cur);

        if (cur is not System.Windows.Controls.ContentPresenter presenter) return 0;
        var owner = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(presenter);
        // IndexFromContainer returns -1 when the presenter is not a generated container; that
        // passes the limit check and yields a negative delay.
        return owner is null ? 0 : owner.ItemContainerGenerator.IndexFromContainer(presenter);
    }

    // ---- A animação em si ------------------------------------------------------------------

    private static void Play(FrameworkElement el, int delayMs = 0)
    {
        // Checked per play, so a change in the system setting takes effect on the next appearance
        // without reattaching.
        if (!Enabled) return;

        // Mais curta quando o elemento escala; o degrau de posição leva um pouco mais.
        var length = GetScale(el) ? 180 : 240;

        // A escala parte do meio do elemento.
        el.RenderTransformOrigin = new Point(0.5, 0.5);

        if (GetScale(el))
        {
            // Each play replaces RenderTransform, so any transform set on the element in XAML is
            // lost.
            var t = new ScaleTransform(0.960, 0.960);
            el.RenderTransform = t;
            t.BeginAnimation(ScaleTransform.ScaleXProperty, Hold(0.960, 1, delayMs, length));
            t.BeginAnimation(ScaleTransform.ScaleYProperty, Hold(0.960, 1, delayMs, length));
        }
        else
        {
            var t = new TranslateTransform(0, 8);
            el.RenderTransform = t;
            t.BeginAnimation(TranslateTransform.YProperty, Hold(8, 0, delayMs, length));
        }

        // Opacity uses the same delay and length as the transform, so fade and step finish
        // together.
        el.BeginAnimation(UIElement.OpacityProperty, Hold(0, 1, delayMs, length));
    }

    // Segura o valor inicial até o fim do atraso, desacelera até o final e o mantém.
    private static DoubleAnimationUsingKeyFrames Hold(double from, double to, int delayMs, int lengthMs)
    {
        // HoldEnd keeps the final value applied by the animation; later local sets of Opacity or
        // the transform stay hidden behind it.
        var a = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Second frame at the delay keeps the start value through the wait; with delay 0 it shares
        // time 0 with the first frame.
        a.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs))));
        a.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + lengthMs)), Ease));
        return a;
    }
}
