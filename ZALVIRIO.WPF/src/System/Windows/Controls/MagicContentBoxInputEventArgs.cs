/*
 * Carries the submitted text and the modifier keys held at submission to Input handlers;
 * MagicContentBox passes ModifierKeys.None when the submission came from a line break in the text.
 */
using System;
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class MagicContentBoxInputEventArgs : EventArgs
    {
        private string _input;
        private ModifierKeys _modifiers;

        public MagicContentBoxInputEventArgs(string input, ModifierKeys modifiers)
        {
            this.Input = input;
            this.Modifiers = modifiers;
        }

        public string Input
        {
            get => this._input;
            set => this._input = value;
        }

        public ModifierKeys Modifiers
        {
            get => this._modifiers;
            set => this._modifiers = value;
        }
    }
}
