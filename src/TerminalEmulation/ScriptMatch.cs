using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// Class for encapsulating the results of a scripting match.
    /// </summary>
    public class ScriptMatch
    {
        #region Fields
        /// <summary>
        /// Holds at most one entry per ScriptEvent, because Insert skips any entry whose event
        /// already has one.
        /// </summary>
        private ICollection<ScriptMatchInfo> _matchInfos;
        private bool _success;                      // has find match by given crieteria?
        private bool _isTimeout;                    // has timeouted?
        private bool _isPrompt;                     // has find prompt at the end?
        private bool _isClosed;                     // connection has been closed?
        private bool _isLine;                       // has find line?
        #endregion

        #region Construction and Initialization

        // hide the constructor
        internal ScriptMatch()
            : base()
        {
            _matchInfos = new List<ScriptMatchInfo>();
        }
        #endregion Construction and Initialization

        #region Properties
        /// <summary>
        /// Gets a value indicating whether the scripting match succeded.
        /// </summary>
        public bool Success
        {
            get { return _success; }
            internal set { _success = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the last scripting match was timeouted.
        /// </summary>
        public bool IsTimeout
        {
            get { return _isTimeout; }
            internal set { _isTimeout = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the last scripting match was prompt.
        /// </summary>
        public bool IsPrompt
        {
            get { return _isPrompt; }
            internal set { _isPrompt = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the last scripting match was connection closed.
        /// </summary>
        public bool IsClosed
        {
            get { return _isClosed; }
            internal set { _isClosed = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the last scripting match was closed by line.
        /// </summary>
        public bool IsLine
        {
            get { return _isLine; }
            internal set { _isLine = value; }
        }

        /// <summary>
        /// Gets the collection of match results.
        /// </summary>
        public ICollection<ScriptMatchInfo> MatchedEvents
        {
            get { return _matchInfos; }
        }

        /// <summary>
        /// Gets the match result-describing object by its tag.
        /// </summary>
        /// <param name="tag">The tag used for matching.</param>
        /// <returns>The <see cref="ScriptMatchInfo"/> object.</returns>
        public ScriptMatchInfo GetMatchInfoByTag(object tag)
        {
            // Entries whose event has a null Tag never match, so a null tag always returns null
            // here.
            return _matchInfos.FirstOrDefault<ScriptMatchInfo>(
            delegate (ScriptMatchInfo matchInfo)
            {
                // Compares with the stored tag's Equals, so value-equal tags such as equal strings
                // or boxed numbers count as matches.
                return matchInfo.MatchedScriptEvent.Tag == null ? false : matchInfo.MatchedScriptEvent.Tag.Equals(tag);
            });
        }

        /// <summary>
        /// Gets the match result-describing object by matched <see cref="ScriptEvent"/> object.
        /// </summary>
        /// <param name="scriptEvent">The event used for matching.</param>
        /// <returns>The <see cref="ScriptMatchInfo"/> object.</returns>
        public ScriptMatchInfo GetMatchInfoByEvent(ScriptEvent scriptEvent)
        {
            // This Any check runs the same predicate as the FirstOrDefault below, so on no match
            // both paths return null.
            if (!this._matchInfos.Any<ScriptMatchInfo>(
                delegate (ScriptMatchInfo matchInfo)
                {
                    return matchInfo.MatchedScriptEvent.Equals(scriptEvent);
                }))
            {
                return null;
            }

            return _matchInfos.FirstOrDefault<ScriptMatchInfo>(
                delegate (ScriptMatchInfo matchInfo)
                {
                    return matchInfo.MatchedScriptEvent.Equals(scriptEvent);
                });
        }

        /// <summary>
        /// Determines whether the given <see cref="ScriptEvent"/> object has been matched in the last match.
        /// </summary>
        /// <param name="scriptEvent">The event used for matching.</param>
        /// <returns><b>True</b>, when the event has been matched, otherwise <b>false</b>.</returns>
        public bool IsEventMatched(ScriptEvent scriptEvent)
        {
            if (scriptEvent == null)
            {
                // The reported parameter name is "events", not "scriptEvent".
                throw new ArgumentNullException("events");
            }

            return this._matchInfos.Any<ScriptMatchInfo>(
                delegate (ScriptMatchInfo matchInfo)
                {
                    return matchInfo.MatchedScriptEvent.Equals(scriptEvent);
                });
        }

        /// <summary>
        /// Determines whether the given tag has been matched in the last match.
        /// </summary>
        /// <param name="tag">The tag used for matching.</param>
        /// <returns><b>True</b>, when the event with the tag has been matched, otherwise <b>false</b>.</returns>
        public bool IsTagMatched(object tag)
        {
            // A null tag throws here, while GetMatchInfoByTag accepts null and returns null.
            if (tag == null)
            {
                throw new ArgumentNullException(nameof(tag));
            }

            ScriptMatchInfo matchInfo = this._matchInfos.FirstOrDefault<ScriptMatchInfo>(
                delegate (ScriptMatchInfo mi)
                {
                    return mi.MatchedScriptEvent.Tag == null ? false : mi.MatchedScriptEvent.Tag.Equals(tag);
                });

            return matchInfo == null ? false : true;
        }
        #endregion Properties

        #region Implementation

        // inserts new event match
        internal void Insert(ScriptEvent scriptMatch, Point position, Match matchResults)
        {
            // ScriptMatchInfo equality uses only the event, so a second match of the same event
            // keeps the first position and regex result.
            ScriptMatchInfo matchInfo = new ScriptMatchInfo(scriptMatch, position, matchResults);
            if (!_matchInfos.Contains(matchInfo))
            {
                _matchInfos.Add(matchInfo);
            }
        }

        // removes the given event match info
        internal void Remove(ScriptEvent scriptMatch)
        {
            if (scriptMatch == null)
            {
                return;
            }

            // Removes the event's First and Second parts before the event itself; each recursive
            // call returns at once when its part is null.
            this.Remove(scriptMatch.First);
            this.Remove(scriptMatch.Second);

            // A probe entry is enough to find the stored one, because equality ignores position
            // and match; a null event here would throw.
            ScriptMatchInfo matchInfo = new ScriptMatchInfo(scriptMatch, new Point(), null);

            if (this._matchInfos.Contains(matchInfo))
            {
                this._matchInfos.Remove(matchInfo);
            }
        }

        // clear the match results
        internal void Clear()
        {
            this._matchInfos.Clear();
        }
        #endregion Implementation
    }
}
