/*
 * Pairs a caption and a cancel flag with an action that Execute runs. A null action makes Execute
 * throw.
 */
using System;

namespace FENDANIA.Utils
{
    public class ActionAdapter
    {
        private readonly Action execute;

        public ActionAdapter(string caption, Action execute, bool isCancel = false)
        {
            Caption = caption;
            this.execute = execute;
            IsCancel = isCancel;
        }

        public string Caption { get; }

        public bool IsCancel { get; }

        public void Execute()
        {
            execute();
        }
    }
}
