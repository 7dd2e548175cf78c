/*
 * Reports on-screen keyboard visibility through two events and exposes the keyboard height as an
 * integer.
 */
using System;

namespace Common
{
    public interface IKeyboardService
    {
        event EventHandler KeyboardIsShown;
        event EventHandler KeyboardIsHidden;

        int KeyboardHeight();
    }
}
