// Stand-in for the Windows Installer engine (msiexec and msi.dll behind DTF's Session): an in-memory property
// table, the features and run modes that its creator sets, the engine's log, and message boxes answered from a
// queue that its creator fills or else from standard input. Not the engine; see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private const string LogFileProperty = "MsiLogFileLocation";

        private static readonly Dictionary<int, MessageResult[]> ButtonChoices = new Dictionary<int, MessageResult[]>
        {
            { 0, new[] { MessageResult.OK } },
            { 1, new[] { MessageResult.OK, MessageResult.Cancel } },
            { 2, new[] { MessageResult.Abort, MessageResult.Retry, MessageResult.Ignore } },
            { 3, new[] { MessageResult.Yes, MessageResult.No, MessageResult.Cancel } },
            { 4, new[] { MessageResult.Yes, MessageResult.No } },
            { 5, new[] { MessageResult.Retry, MessageResult.Cancel } },
        };

        private readonly Dictionary<string, string> _properties;

        public Session(IDictionary<string, string> properties = null, int language = 1033)
        {
            _properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
            Language = language;
        }

        /// <summary>
        /// Reads or writes a property; an unknown property reads as empty, and writing an empty value removes it.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return _properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _properties.Remove(property);
                }
                else
                {
                    _properties[property] = value;
                }
            }
        }

        public IReadOnlyDictionary<string, string> Properties
        {
            get { return _properties; }
        }

        public ICollection<FeatureInfo> Features { get; } = new List<FeatureInfo>();

        public int Language { get; }

        /// <summary>
        /// The run modes the engine reports, as its creator sets them.
        /// </summary>
        public ISet<InstallRunMode> RunModes { get; } = new HashSet<InstallRunMode>();

        /// <summary>
        /// Answers to the next message boxes; when empty, answers are read from <see cref="Input"/>.
        /// </summary>
        public Queue<MessageResult> Answers { get; } = new Queue<MessageResult>();

        public TextReader Input { get; set; } = Console.In;

        public bool GetMode(InstallRunMode mode)
        {
            return RunModes.Contains(mode);
        }

        /// <summary>
        /// Writes the message to the log, formatted as a record template, as the engine does.
        /// </summary>
        public void Log(string msg)
        {
            using (var record = new Record(0))
            {
                record[0] = msg;
                WriteLog(Format(record));
            }
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            var kind = (InstallMessage)((int)messageType & unchecked((int)0xFF000000));
            var text = Format(record);
            switch (kind)
            {
                case InstallMessage.ActionStart:
                    WriteLog("Action start: " + (record[0] == null ? record[1] + ". " + record[2] : text));
                    return MessageResult.None;
                case InstallMessage.Info:
                    WriteLog(text);
                    return MessageResult.None;
                case InstallMessage.User:
                case InstallMessage.Warning:
                case InstallMessage.Error:
                    WriteLog(kind + ": " + text);
                    var answer = Ask(text, ButtonChoices[(int)messageType & 0x0F]);
                    if (answer == MessageResult.Cancel)
                    {
                        throw new InstallCanceledException();
                    }

                    return answer;
                default:
                    throw new ArgumentOutOfRangeException(nameof(messageType), messageType, "Unsupported message type.");
            }
        }

        /// <summary>
        /// Formats a record: field 0 is the template, in which [N] is field N, [NAME] a property and [\c] the
        /// character c; without a template the fields are listed as "N: value".
        /// </summary>
        public string Format(Record record)
        {
            var template = record[0] as string;
            if (string.IsNullOrEmpty(template))
            {
                return string.Join(" ", Enumerable.Range(1, record.FieldCount).Select(i => i + ": " + record[i]));
            }

            var result = new StringBuilder();
            for (var i = 0; i < template.Length; i++)
            {
                var close = template.IndexOf(']', i + 1);
                if (template[i] != '[' || close < 0)
                {
                    result.Append(template[i]);
                }
                else if (template[i + 1] == '\\' && i + 3 < template.Length && template[i + 3] == ']')
                {
                    result.Append(template[i + 2]);
                    i += 3;
                }
                else
                {
                    var name = template.Substring(i + 1, close - i - 1);
                    int field;
                    result.Append(int.TryParse(name, out field) ? record[field] : this[name]);
                    i = close;
                }
            }

            return result.ToString();
        }

        private MessageResult Ask(string text, MessageResult[] choices)
        {
            Console.WriteLine(text);
            while (true)
            {
                Console.WriteLine("[" + string.Join("/", choices) + "]?");
                MessageResult answer;
                if (Answers.Count > 0)
                {
                    answer = Answers.Dequeue();
                    if (!choices.Contains(answer))
                    {
                        throw new InvalidOperationException("The answer " + answer + " is not offered.");
                    }

                    return answer;
                }

                var line = Input.ReadLine();
                if (line == null)
                {
                    return MessageResult.None;
                }

                if (Enum.TryParse(line.Trim(), true, out answer) && choices.Contains(answer))
                {
                    return answer;
                }

                Console.WriteLine("'" + line.Trim() + "' is not one of this box's buttons.");
            }
        }

        private void WriteLog(string line)
        {
            var logFile = this[LogFileProperty];
            if (logFile.Length == 0)
            {
                Console.WriteLine(line);
            }
            else
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
    }
}
