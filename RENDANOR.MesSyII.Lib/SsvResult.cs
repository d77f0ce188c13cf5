using System;
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    /// <summary>
    /// Data container to store SSV reception results.
    /// </summary>
    public class SsvResult : IEquatable<SsvResult>
    {
        #region Properties

        /// <summary>
        /// Signal ID.
        /// </summary>
        public uint SignalId;

        /// <summary>
        /// Total number of received messages.
        /// </summary>
        public uint NumberReceivedMessages;

        /// <summary>
        /// Number of limit violations.
        /// </summary>
        public uint NumberOfLimitViolations;

        /// <summary>
        /// Frame number of first limit violation.
        /// </summary>
        public uint FrameNumberOfFirstViolation;

        /// <summary>
        /// Frame number of minimum signal value.
        /// </summary>
        public uint FrameNumberOfMinimumValue;

        /// <summary>
        /// Frame number of maximum signal value.
        /// </summary>
        public uint FrameNumberOfMaximumValue;

        /// <summary>
        /// First limit violation SSV value.
        /// </summary>
        public SsvValue FirstLimitViolation;

        /// <summary>
        /// Minimum SSV value.
        /// </summary>
        public SsvValue Minimum;

        /// <summary>
        /// Maximum SSV value.
        /// </summary>
        public SsvValue Maximum;

        #endregion

        #region Constructors

        /// <summary>
        /// Create result object.
        /// </summary>
        public SsvResult()
        {
        }

        /// <summary>
        /// Create and update result object.
        /// </summary>
        /// <param name="signalId">Signal ID.</param>
        /// <param name="numberReceivedMessages">Total number of received messages.</param>
        /// <param name="numberOfLimitViolations">Number of limit violations.</param>
        /// <param name="frameNumberOfFirstViolation">Frame number of first limit violation.</param>
        /// <param name="frameNumberOfMinimumValue">Frame number of minimum signal value.</param>
        /// <param name="frameNumberOfMaximumValue">Frame number of maximum signal value.</param>
        /// <param name="firstLimitViolation">First limit violation SSV value.</param>
        /// <param name="minimum">Minimum SSV value.</param>
        /// <param name="maximum">Maximum SSV value.</param>
        public SsvResult(uint signalId, uint numberReceivedMessages, uint numberOfLimitViolations,
            uint frameNumberOfFirstViolation, uint frameNumberOfMinimumValue, uint frameNumberOfMaximumValue,
            SsvValue firstLimitViolation, SsvValue minimum, SsvValue maximum)
        {
            // Values are stored as given; nothing checks the counts or frame numbers against each
            // other.
            SignalId = signalId;
            NumberReceivedMessages = numberReceivedMessages;
            NumberOfLimitViolations = numberOfLimitViolations;
            FrameNumberOfFirstViolation = frameNumberOfFirstViolation;
            FrameNumberOfMinimumValue = frameNumberOfMinimumValue;
            FrameNumberOfMaximumValue = frameNumberOfMaximumValue;
            FirstLimitViolation = firstLimitViolation;
            Minimum = minimum;
            Maximum = maximum;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Override equal operation.
        /// </summary>
        /// <param name="other">Object to compare.</param>
        /// <returns>True if objects are identical.</returns>
        public bool Equals(SsvResult other)
        {
            // The class declares no == operator, so this is a reference check and cannot recurse
            // into Equals. A null argument is never equal.
            if (other == null)
                return false;
            // Fields compare in declaration order and the first mismatch decides; the plain uint
            // fields run before the SsvValue comparisons.
            if (SignalId != other.SignalId)
                return false;
            if (NumberReceivedMessages != other.NumberReceivedMessages)
                return false;
            if (NumberOfLimitViolations != other.NumberOfLimitViolations)
                return false;
            if (FrameNumberOfFirstViolation != other.FrameNumberOfFirstViolation)
                return false;
            if (FrameNumberOfMinimumValue != other.FrameNumberOfMinimumValue)
                return false;
            if (FrameNumberOfMaximumValue != other.FrameNumberOfMaximumValue)
                return false;
            // The default comparer uses SsvValue's own equality and tolerates null, so two unset
            // values count as equal.
            if (!EqualityComparer<SsvValue>.Default.Equals(FirstLimitViolation, other.FirstLimitViolation))
                return false;
            if (!EqualityComparer<SsvValue>.Default.Equals(Minimum, other.Minimum))
                return false;
            if (!EqualityComparer<SsvValue>.Default.Equals(Maximum, other.Maximum))
                return false;
            // All nine fields match; a field added to the class must also be compared above, or
            // equality ignores it.
            return true;
        }

        #endregion
    }
}
