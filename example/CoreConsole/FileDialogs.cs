// The start program (it stands in for the CAD host): answers the Windows Forms file dialogs that a command shows
// (Mono's SaveFileDialog/OpenFileDialog under Xvfb) from the script, as a command's prompts are: the next script
// line is the path typed into the dialog's file name box followed by Save/Open; an empty line (or the end of the
// script) presses Cancel. An overwrite question that the dialog asks about an existing file is answered yes.
// The tests use it as well, to answer a dialog that a command shows in a test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CoreConsole
{
    public static class FileDialogs
    {
        static Timer sTimer;
        static bool sBusy;
        static Form sAnswered;
        static DateTime sAnsweredAt;

        /// <summary>Starts watching for file dialogs on this thread (the one that shows them); answers come from the given reader.</summary>
        public static void AnswerFrom(TextReader answers)
        {
            try
            {
                sTimer?.Dispose();
                sAnswered = null;
                sTimer = new Timer { Interval = 100 };
                sTimer.Tick += (s, e) => Answer(answers);
                sTimer.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("File dialogs can't be answered here: " + e.Message);
            }
        }

        static IEnumerable<Control> AllControls(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        /// <summary>Mono's file dialog form: a free-text combo box for the file name beside the Save or Open button.</summary>
        static ComboBox FileNameBox(Form form) =>
            AllControls(form).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);

        static Button FindButton(Form form, params string[] texts) =>
            AllControls(form).OfType<Button>().FirstOrDefault(b => texts.Contains(b.Text.Replace("&", "")));

        static void Answer(TextReader answers)
        {
            if (sBusy)
                return;
            sBusy = true;
            try
            {
                List<Form> forms = Application.OpenForms.Cast<Form>().ToList();
                Form top = forms.LastOrDefault();
                if (top == null)
                    return;
                ComboBox fileName = FileNameBox(top);
                Button button;
                if (fileName != null)
                {
                    // A dialog just answered is still closing; one that stays open asks again.
                    if (top == sAnswered && DateTime.Now - sAnsweredAt < TimeSpan.FromSeconds(2))
                        return;
                    sAnswered = top;
                    sAnsweredAt = DateTime.Now;
                    string line = answers.ReadLine()?.Trim().Trim('"');
                    Console.WriteLine(top.Text + ": " + (string.IsNullOrEmpty(line) ? "*Cancel*" : line));
                    if (string.IsNullOrEmpty(line))
                        button = FindButton(top, "Cancel");
                    else
                    {
                        fileName.Text = line;
                        button = FindButton(top, "Save", "Open");
                    }
                }
                else if (forms.Count > 1 && FileNameBox(forms[forms.Count - 2]) != null)
                    button = FindButton(top, "Yes", "OK");   // a question of the file dialog (overwrite)
                else
                    return;
                // Pressed after this tick returns: the button may open a further modal question.
                if (button != null)
                    top.BeginInvoke((Action)button.PerformClick);
            }
            finally
            {
                sBusy = false;
            }
        }
    }
}
