using System;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// Class describing one scripting match, including the <see cref="ScriptEvent"/> object resulted.
    /// </summary>
    public class ScriptMatchInfo
    {
        #region Fields
        /// <summary>
        /// Equality and hash code depend only on this field, which is set once in the constructor.
        /// </summary>
        private ScriptEvent _scriptMatch;    // the description of occured match
        private Point _position;             // the position of occured match
        private Match _match;                // the regular expression match as returned by Regex.Match
        #endregion Fields

        #region Initialization and construction
        /// <summary>
        /// Rejects a null event so Equals and GetHashCode can dereference it without checks;
        /// position and match may be empty or null.
        /// </summary>
        internal ScriptMatchInfo(ScriptEvent scriptMatch, Point position, Match match)
            : base()
        {
            if (scriptMatch == null)
            {
                throw new ArgumentNullException(nameof(scriptMatch));
            }

            this.MatchedScriptEvent = scriptMatch;
            this.Position = position;
            // May be null, for instance when ScriptMatch.Remove builds a lookup probe.
            this.MatchedRegex = match;
        }
        #endregion Initialization and construction

        #region Properties
        /// <summary>
        /// Gets the <see cref="ScriptEvent"/> describing the scripting match.
        /// </summary>
        public ScriptEvent MatchedScriptEvent
        {
            get
            {
                return this._scriptMatch;
            }

            private set
            {
                this._scriptMatch = value;
            }
        }

        /// <summary>
        /// Gets the location of the start of the matched pattern.
        /// </summary>
        public Point Position
        {
            get
            {
                return this._position;
            }

            private set
            {
                this._position = value;
            }
        }

        /// <summary>
        /// Gets the regular expression match as returned by <see cref="M:System.Text.RegularExpressions.Regex.Match(System.String,System.String)"/>.
        /// </summary>
        public Match MatchedRegex
        {
            get
            {
                return this._match;
            }

            private set
            {
                this._match = value;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <param name="obj"> Another object to compare to. </param>
        /// <returns>
        /// <c>true</c> if obj and this instance are the same type and represent the same value; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ScriptMatchInfo matchInfo = obj as ScriptMatchInfo;

            if (matchInfo == null)
            {
                return false;
            }

            // Position and regex result are ignored, so two matches of the same event at different
            // places compare equal.
            return this.MatchedScriptEvent.Equals(matchInfo.MatchedScriptEvent);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer that is the hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Must stay consistent with Equals, which compares only the event.
            return this.MatchedScriptEvent.GetHashCode();
        }
        #endregion Methods
    }
}
