using System;
using System.Collections.Generic;

namespace Zentevik.Obtedex.TherapyParsing.Common
{
    /// <summary>
    /// Detects SpO2 desaturation events from a stream of one-byte percent samples, one sample per
    /// call and one second each. Internally values are scaled by SPO2_SCALE, so 95% is held as
    /// 9500.
    /// </summary>
    public class SleepwareDesaturationAlgorithm
    {

        #region Macros

        private const int RAW_DATA_BUFFER_SIZE = 30;                                                   //Buffer size for SpO2 raw data as algorithm is designed to process 30 second data per recomputation.
        private const int FILTER_DATA_BUFFER_SIZE = 2;                                                 //Buffer size for SpO2 filter data as algorithm is required to have only two points, i.e current & previous value.   
        private const int CURRENT_INDEX = 0;                                                           //Current index into the buffer 
        private const int LAST_INDEX = 1;                                                              //Last updated index into the buffer
        private const int INVALID_INDEX = -1;                                                          //Macro for invalid or impossible SpO2 Index.
        private const int MINIMUM_DESATURATION_DURATION = 3;                                           //Macro for minimum desaturation duration in seconds.
        /// <summary>
        /// This is compared with scaled values, so 30 is 0.30 of a percentage point between the
        /// baseline and the previous smoothed value.
        /// </summary>
        private const int BASELINE_TO_SMOOTHED_DROP = 30;                                              //Baseline SpO2 to spooth SpO2 drop in percent. 
        private const short SPO2_SCALE = 100;                                                          //Scale value for SpO2 to fit into algorithm data structures.
        /// <summary>
        /// In scaled units 400 is a 4 percentage-point fall. For example, 9500 before and a 9100
        /// minimum is the smallest drop that is recorded.
        /// </summary>
        private const short INDEPENDANT_SPO2_DROP = 400;                                               //SpO2 drop value with respect to baseline value. It has independent condition.

        // Fail Criteria
        private const short PAGE_O2 = 30;                                                              //SpO2 value set to programmed or minimum alarm level in the absence of device or system failure.

        #endregion




        #region Fileds

        private List<SpO2DesaturationEvent> spO2DesaturationEvents;                                  //List of SpO2 Desaturation events.I t is updated progressively by the algorithm.

        private int[] rawDataBuffer = new int[RAW_DATA_BUFFER_SIZE];                                   //Buffer to store raw SpO2 data.
        private int[] baselineBuffer = new int[FILTER_DATA_BUFFER_SIZE];                               //Buffer having two data used to store baseline SpO2 current value and last updated value.
        private int[] smoothedBuffer = new int[FILTER_DATA_BUFFER_SIZE];                               //Buffer having two data used to store smoothed SpO2 current value and last updated value.
        private long startDesaturationIndex = INVALID_INDEX;                                           //Index corresponding to desaturation start event.
        private bool initialized;                                                                      //Flag to indicate if algorithm is initialized as soon as we get first souce data.
        private DateTime startDate;                                                                    //Start date of the session the data belongs to.
        private int desaturationDuration;                                                              //Desaturation duration.
        private int beforeSaturation;                                                                  //Spo2 data prior occurance of desaturation event.
        private int minimumSaturationValue;                                                            //Minimum saturation value.
        private int minimumDesaturationDuration = MINIMUM_DESATURATION_DURATION;                       //Macro for minimum desaturation duration in seconds.
        private bool failDesaturation;                                                                 //Flag to mark failed desaturation period in events
        private int o2;                                                                                //SpO2 Raw value in Center For Mediacl Technology Format 
        private int lastO2;                                                                            //Most recent SpO2 raw value in Center For Mediacl Technology Format
        private int desaturationStopIndex;                                                             //Index into buffer to ascertain the position of the SpO2 data in P.3, P.4 and P.5 described in part 5.3.1
        private int loopCounter;                                                                       //General looping counter to loop over the raw SpO2 data.
        private int totalSeconds;                                                                      //Total seconds processed at a given point of time.

        // Fail Criteria
        private bool failCriteria;                                                                     //A general SpO2 fail criteria flag
        private bool currentfailCriteria;                                                              //Current fail criteria flag for SpO2<30% raw data.
        private bool failLevel;                                                                        //Fail criteria flag for SpO2<20%
        private bool failDrop;                                                                         //Fail criteria flag for signal drop in SpO2
        /// <summary>
        /// -1 means no countdown is running. Values 3 down to 0 count the clean samples after the
        /// last failing one.
        /// </summary>
        private short waitPeriod = -1;                                                                 //Waiting period in seconds to start checking condition for recording desaturation events in the fail criteria range.
        private byte previousSpO2;                                                                     //Previous SpO2 sample, to detect fail criteria signal drop
        private byte failDropHisteresis;                                                               //Minimum step to reach the present signal for SpO2<20%. The next drop test will be only if the 20% SpO2 value is left and another next step reached

        #endregion




        #region Constructures/Initializers

        public SleepwareDesaturationAlgorithm()
        {
            Initialize();
        }

        public SleepwareDesaturationAlgorithm(DateTime startDate)
        {
            Initialize();
            // Initialize() resets startDate to the default value, so it must be set after that
            // call.
            this.startDate = startDate;
        }

        private void Initialize()
        {
            // A new list is made on each reset. A list obtained before Reset keeps the old events
            // and no longer receives new ones.
            this.spO2DesaturationEvents = new List<SpO2DesaturationEvent>();
            // Cleared so that the first sample after a reset refills the raw buffer.
            this.initialized = false;
            this.startDate = new DateTime();
            this.rawDataBuffer = new int[RAW_DATA_BUFFER_SIZE];
            this.baselineBuffer = new int[FILTER_DATA_BUFFER_SIZE];
            this.smoothedBuffer = new int[FILTER_DATA_BUFFER_SIZE];
            this.startDesaturationIndex = INVALID_INDEX;
            this.desaturationDuration = 0;
            this.beforeSaturation = 0;
            this.minimumSaturationValue = 0;
            this.minimumDesaturationDuration = MINIMUM_DESATURATION_DURATION;
            this.failDesaturation = false;
            this.o2 = 0;
            this.lastO2 = 0;
            this.desaturationStopIndex = 0;
            this.loopCounter = 0;
            this.totalSeconds = 0;
            this.failCriteria = false;
            this.currentfailCriteria = false;
            this.waitPeriod = -1;
            this.failLevel = false;
            this.failDrop = false;
            this.previousSpO2 = 0;
            this.failDropHisteresis = 0;
        }

        public void Reset(DateTime startDatetime)
        {
            Initialize();
            this.startDate = startDatetime;
        }

        #endregion




        #region Properties

        /// <summary>
        /// Live list that grows as each desaturation ends. An event still open when input stops is
        /// never added.
        /// </summary>
        public List<SpO2DesaturationEvent> SpO2DesaturationEvents
        {
            get { return this.spO2DesaturationEvents; }
        }


        #endregion




        #region SpO2 Desaturation Algorithm

        /// <summary>
        /// Each call counts as one second after startDate. 0xFF and failing samples enter the
        /// buffers as 0.
        /// </summary>
        public void ProcessSpO2(byte spO2)
        {
            // Runs first so that the sample seeding the buffers on the first call is already
            // invalidated if it fails.
            FailPeriodDetection(ref spO2);

            if (!initialized)
            {
                Initialize(spO2);
                initialized = true;
            }

            UpdateBuffers(spO2);

            // Compares against the previous smoothed value, one second behind the baseline. For
            // example, baseline 9500 and previous smoothed 9450 differ by 50, which is more than
            // 30, so this branch runs.
            if ((this.baselineBuffer[CURRENT_INDEX] - this.smoothedBuffer[LAST_INDEX]) > BASELINE_TO_SMOOTHED_DROP)
            {
                // Restores the flat-reading allowance used by WaitTofindEndOfDesaturation for as
                // long as the drop holds.
                minimumDesaturationDuration = MINIMUM_DESATURATION_DURATION;

                // A zero raw value marks an invalidated sample, and any event spanning it is
                // discarded when it ends.
                if(rawDataBuffer[CURRENT_INDEX] == 0)
                    this.failDesaturation = true;

                // A negative index means no event is open. The search leaves it at -1 when it only
                // finds flat readings, so it is retried on the next second.
                if (this.startDesaturationIndex < 0)
                    FindStartOfDesaturationEvent();
                //P.1.
                else if (rawDataBuffer[CURRENT_INDEX] < minimumSaturationValue)
                    minimumSaturationValue = rawDataBuffer[CURRENT_INDEX];
            }

            else if (startDesaturationIndex >= 0)
            {
                // Reached only when the drop condition has cleared while an event is open.
                WaitTofindEndOfDesaturation();
            }

            // Counted after processing, so during a call totalSeconds is the zero-based index of
            // the current sample.
            this.totalSeconds++;

        }

        /// <summary>
        /// Function to detect if the current point should be considered non-availabe as trigger for desatures depending on either the current raw
        /// value is inferior to a predefined floor or the drop between the current value and the previous one is superior to a predefined threshold.
        /// The period of time during which the data is is marked as not available starts from the moment the condition fails and ends only after
        /// the condition fails and a certain amount of time elapsed
        /// </summary>
        /// <param name="spO2"></param>
        private void FailPeriodDetection(ref byte spO2)
        {
            // Convert a reserved value for O2 saturation value to percent equivalent FFh to 0
            if (spO2 == 0xFF)
                spO2 = 0;

            this.failCriteria = false;

            // Evaluat if the condition for immediately beginning the fail period is true based on the current value
            if (spO2 < 20)
            {
                // A level failure holds until a reading of 60 or more. A sample rising from 10 to
                // 45 is still failing.
                this.failCriteria = true;
                this.failLevel = true;
            }
            // Otherwise if we are already in the fail period due to a previous level drop, evaluate if the condition for
            // ending the fail period due to a level drop is true
            else if (this.failLevel)
            {
                if (spO2 >= 60)
                    this.failLevel = false;
                else
                    this.failCriteria = true;
            }

            // If we are already in the fail period due to a previous level drop, evaluate if the condition for
            // ending the fail period due to a drop is true
            if (this.failDrop)
            {
                if (spO2 >= this.failDropHisteresis)
                    this.failDrop = false;
                else
                    this.failCriteria = true;
            }

            // If we are not in any fail period evaluate if the condition for starting the fail period due to a drop
            // is true
            if (!this.failDrop && !this.failLevel && spO2 < this.previousSpO2 && this.previousSpO2 - spO2 > 30)
            {
                // Only a fall of more than 30 points in one second starts this. For example, 95
                // then 60 fails, and samples stay failing until one reaches 80. previousSpO2 is at
                // least 31 here, so the byte subtraction cannot wrap.
                this.failDrop = true;
                this.failCriteria = true;
                this.failDropHisteresis = (byte)(this.previousSpO2 - 15);
            }

            // Evaluate depending on each case if the fail period has to start, continue or to end considering the minimum
            // record off time (short interruptions considered as full record)
            if (this.failCriteria)
            {
                this.currentfailCriteria = true;
                this.waitPeriod = 3;                            // In seconds
            }
            else if (this.waitPeriod > 0)
            {
                // After the last failing sample, three more clean samples are still invalidated.
                // The fourth, which finds the count at 0, is the first one passed through.
                this.waitPeriod--;
            }
            else if (this.waitPeriod == 0)
            {
                this.waitPeriod = -1;
                this.currentfailCriteria = false;
            }

            // Stored before invalidation, so a drop is measured between real readings and not
            // against the zero written over invalid ones.
            this.previousSpO2 = spO2;

            if (this.currentfailCriteria)
                // Invalidate the value
                spO2 = 0;
        }

        /// <summary>
        /// Initializing the algorithm that processes the first O2 sample consisting of entire 30 seconds data.
        /// </summary>
        /// <remarks>Don’t control the presence of a desaturation as it does the presence of data during this process.  </remarks>
        /// <param name="spO2"></param>
        private void Initialize(byte spO2)
        {
            // The whole window is filled with the first sample, so early comparisons see a flat
            // history instead of zeros.
            for (int i = 0; i < RAW_DATA_BUFFER_SIZE; i++)
            {
                rawDataBuffer[i] = spO2 * SPO2_SCALE;
            }

            // Both filters start at the first sample. The first UpdateBuffers call leaves them
            // unchanged, since (90x + 10x + 50) / 100 = x.
            baselineBuffer[CURRENT_INDEX] = rawDataBuffer[CURRENT_INDEX];
            smoothedBuffer[CURRENT_INDEX] = rawDataBuffer[CURRENT_INDEX];
        }

        /// <summary>
        /// Update the algorithms 30 second SpO2 data buffer after applying fail criterias.
        /// </summary>
        /// <param name="spO2"></param>
        private void UpdateBuffers(byte spO2)
        {
            // Index 0 is the newest sample and index 29 the oldest. The oldest one is dropped.
            for (int i = rawDataBuffer.Length - 1; i > 0; i--)
            {
                rawDataBuffer[i] = rawDataBuffer[i - 1];
            }
            baselineBuffer[LAST_INDEX] = baselineBuffer[CURRENT_INDEX];
            smoothedBuffer[LAST_INDEX] = smoothedBuffer[CURRENT_INDEX];

            // Remove recording off signs before applying filters.
            rawDataBuffer[CURRENT_INDEX] = (spO2 * SPO2_SCALE);
            // Invalid samples still enter the raw buffer as 0, but the filters keep their last
            // values so that a failure period does not drag them down.
            if (rawDataBuffer[CURRENT_INDEX] == 0)
            {
                // Restore the buffer for next loop to process filters.
                baselineBuffer[CURRENT_INDEX] = baselineBuffer[LAST_INDEX];
                smoothedBuffer[CURRENT_INDEX] = smoothedBuffer[LAST_INDEX];
                return;
            }

            // Upward / Downwards trend specific weighting
            // If there is an ascending evolution from the smoothed value, the smoothed value is considered
            // not trusty and the confidence level is boosted with more recent values.
            // If there is a decline, the smoothed value weight is boosted as well.
            if (rawDataBuffer[CURRENT_INDEX] > baselineBuffer[LAST_INDEX])
            {
                // Rising readings move the baseline faster (15%) than falling ones (10%), and +50
                // rounds to the nearest value. For example, baseline 9500 and raw 9000 give
                // (855000 + 90000 + 50) / 100 = 9450, and the smoothed value (9500 + 9000 + 1) / 2
                // = 9250.
                baselineBuffer[CURRENT_INDEX] = ((85 * baselineBuffer[LAST_INDEX]) + (15 * rawDataBuffer[CURRENT_INDEX]) + 50) / 100;
            }
            else
            {
                baselineBuffer[CURRENT_INDEX] = ((90 * baselineBuffer[LAST_INDEX]) + (10 * rawDataBuffer[CURRENT_INDEX]) + 50) / 100;
            }

            // Two data point moving average filter
            smoothedBuffer[CURRENT_INDEX] = (smoothedBuffer[LAST_INDEX] + rawDataBuffer[CURRENT_INDEX] + 1) / 2;
        }

        /// <summary>
        /// Find start of desatuarion event.
        /// </summary>
        /// <remarks>
        /// Section 5.3.1. of document - DS ‘Auto-CPAP Desaturation Detection for FM3 device’ =>
        ///     (4) Entering the algorithm	 
        ///         If the raw value is lower than the smoothed one, it means that a desaturation has started.
        ///     Desaturation Start Detection :5.3.1.4.1	          
        /// </remarks>
        private void FindStartOfDesaturationEvent()
        {
            // Walks back from the newest sample. A pair where the older sample is lower ends the
            // search. A flat pair uses one of three allowances. A further fall moves the start
            // back and resets the allowance to 2. At most 29 pairs are compared, so loopCounter +
            // 1 stays inside the buffer.
            desaturationStopIndex = MINIMUM_DESATURATION_DURATION;
            loopCounter = 0;


            // Section 5.3.1.a
            while ((desaturationStopIndex > 0) && (loopCounter < (RAW_DATA_BUFFER_SIZE - 1)))
            {
                lastO2 = rawDataBuffer[loopCounter + 1];   //last o2 sample
                o2 = rawDataBuffer[loopCounter];     //current o2 sample


                if (lastO2 < o2)
                {
                    /***********************************************************************
                     * Data is increasing, that means we have detected the start
                     *          of a desaturation
                     * so
                     *  1. Update the desaturation stop index to zero value to stop the loop.
                     *  2. Update the start desaturation index as it has occured at one 
                     *     second earlier from now.
                     *  3. Update the baseline value for the detected desaturation.
                     ************/

                    this.desaturationStopIndex = 0;
                    // For example, totalSeconds 100 with a rise found at loopCounter 3 (from
                    // sample 96 to 97) gives a start of 98, and beforeSaturation is taken from
                    // sample 97.
                    this.startDesaturationIndex = this.totalSeconds - loopCounter + 1;          // loopCounter is starting from 0 and not 1.
                    this.beforeSaturation = o2;

                }

                else if (lastO2 == o2)
                {

                    /***********************************************************************
                     * If the data is same over last three seconds which means two more iterations
                     * are needed to explore the data. So proceed for next iteration by decrementing
                     * the stop index.
                     ************/

                    this.desaturationStopIndex--;


                }

                else   //last o2 > o2
                {
                    /***********************************************************************
                     * If the data has a degrading pattern over last three seconds
                     * then we go back two seconds to override the immediate degradation.
                     *  1. Update the start desaturation index as it has occured at lest two 
                     *     seconds earlier from now.
                     *  2. Update the baseline value for the detected desaturation.
                     *  3. Update the desaturation stop index to two value to stop the loop.
                     ************/
                    this.startDesaturationIndex = totalSeconds - loopCounter + 1;
                    // beforeSaturation follows the older sample, so it ends at the highest point
                    // reached before the walk stops.
                    this.beforeSaturation = lastO2;
                    this.desaturationStopIndex = 2;

                    // Reaching an invalidated sample while walking back marks the whole event as
                    // failed.
                    if (o2 == 0)// Fail criteria
                        this.failDesaturation = true;
                }

                //for next iteration
                loopCounter++;

            } //End of while loop

            // Section Section 5.3.1.a
            this.minimumSaturationValue = rawDataBuffer[loopCounter - 1];
        }

        /// <summary>
        /// Wait to find the end of desaturation event.
        /// </summary>
        /// <remarks>
        /// Section 5.3.1. of document - DS ‘Auto-CPAP Desaturation Detection for FM3 device’ =>
        ///     (4) Entering the algorithm	 
        ///         If the raw value is lower than the smoothed one, it means that a desaturation has started.
        ///     Desaturation End Detection :5.3.1.4.2	 
        /// </remarks>
        private void WaitTofindEndOfDesaturation()
        {

            //  Less restrictive Section 5.3.1.b
            if (rawDataBuffer[CURRENT_INDEX] > rawDataBuffer[LAST_INDEX])
            {
                // A rising reading means recovery is still under way. Keep waiting and restore the
                // three flat-second allowance.
                minimumDesaturationDuration = MINIMUM_DESATURATION_DURATION;

                //  Section 5.3.1.a
                if (rawDataBuffer[CURRENT_INDEX] < minimumSaturationValue)
                    minimumSaturationValue = rawDataBuffer[CURRENT_INDEX];

                return;
            }


            // Tolerance:  Be more tolerating to additional readings from previous descend. Section 5.3.1.c
            if ((minimumDesaturationDuration > 0) && (rawDataBuffer[CURRENT_INDEX] == rawDataBuffer[LAST_INDEX]))
            {
                // Up to three flat readings in a row are tolerated before the end is searched for.
                minimumDesaturationDuration--;
                return;
            }

            // With a stop index of 1, the scan ends at the first pair where the older sample is
            // lower. For example, totalSeconds 110, start 98 and a rise at loopCounter 1 leave
            // loopCounter at 2, so the duration is 110 - 2 - 98 = 10.
            desaturationStopIndex = 1;
            this.loopCounter = 0;

            while (desaturationStopIndex > 0 && this.loopCounter < (RAW_DATA_BUFFER_SIZE - 1))
            {
                lastO2 = rawDataBuffer[loopCounter + 1];   //last o2 sample
                o2 = rawDataBuffer[loopCounter];     //current o2 sample

                if (lastO2 < o2)
                {
                    //Section 5.3.1.b
                    desaturationStopIndex = 0;
                }

                loopCounter++;
            } //End of while loop

            //destauration duration
            desaturationDuration = (short)(totalSeconds - loopCounter - startDesaturationIndex);

            // Section 5.3.1.a
            // Avoid Desaturation events with unexpected duration (always 0) and strange entries which are filtered by AHI counting algorithm
            // Section 5.3.1.a - Basic rules
            //      	When the desaturation correspond to a failure period just rewind
            //      	Status of the desaturation : Check that the desaturation end cannot be lower than the start 
            //                                          and that the end is either equal to the start or one second further
            //      	Check that the desaturation is higher than the minimum level
            if ((!failDesaturation) && (desaturationDuration > 0) && (beforeSaturation >= minimumSaturationValue) && ((beforeSaturation - minimumSaturationValue) >= INDEPENDANT_SPO2_DROP))
            {
                // Section 5.3.1.a : Post Desaturations Post Processing 
                //  Create Desaturation Event and Add in the spO2Desaturation events
                DateTime desaturationStartTime = this.startDate.AddSeconds(startDesaturationIndex);
                // Only reached with a positive duration in whole seconds.
                DateTime desaturationEndTime = desaturationStartTime.AddSeconds(desaturationDuration);
                TimeSpan eventDuration = desaturationEndTime - desaturationStartTime;
                // MinimumO2 is truncated to whole percent, so 9150 becomes 91.
                SpO2DesaturationEvent spO2DesaturationEvent = new SpO2DesaturationEvent(desaturationStartTime, eventDuration, (short)(minimumSaturationValue/SPO2_SCALE));
                spO2DesaturationEvents.Add(spO2DesaturationEvent);
            }

            //Section 5.3.a : Post Processing
            this.startDesaturationIndex = INVALID_INDEX;
            // The open event is cleared whether or not it was recorded, so a rejected one is not
            // retried.
            this.desaturationDuration = 0;
            this.failDesaturation = false;
        }

        #endregion
    }
}
