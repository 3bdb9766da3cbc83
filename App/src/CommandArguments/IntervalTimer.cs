/*
 * Runs a background timer and checks text values against configurable validation rules.
 * IntervalTimer starts a worker thread when enabled; the thread waits up to the interval on an
 * exit event and raises Elapsed whenever at least one interval has passed since the last event.
 * ValidationRule is filled by Parse from a rule text and written back by Serialize. It holds a
 * value type, an optional regex, an optional linear map, choices and ranges. RuleEvaluator's
 * Evaluate takes an input through several steps: choice lookup, optional inverse mapping, a type
 * check, the regex and the ranges. Evaluate and the choice lookups also write results back onto
 * the rule object, so one rule instance carries the state of its last evaluation. RuleDemo parses
 * four sample rules and prints the results of these helpers to the console.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App.Resources;
using Messaging;

namespace CommandArguments {
  /// <summary>
  /// AddElapsedHandler subscribes without taking a lock. It combines the handler into a snapshot of
  /// Elapsed, and CompareExchange stores the result only if Elapsed still equals that snapshot. If
  /// another thread changed Elapsed in between, the loop retries with the newer list, so concurrent
  /// adds are not lost.
  /// </summary>
  public class IntervalTimer : System.ComponentModel.Component {public void AddElapsedHandler(ElapsedHandler handler) {
    ElapsedHandler current = Elapsed;
    ElapsedHandler previous;
    do {
      previous = current;
      ElapsedHandler combined = (ElapsedHandler) System.Delegate.Combine(previous, handler);
      // CompareExchange returns the value it found. The loop ends only when that value is the
      // snapshot this pass was built on, which means the store succeeded.
      current = System.Threading.Interlocked.CompareExchange<ElapsedHandler>(ref Elapsed, combined, previous);
    } while ((object) current != (object) previous);
  }

  /// <summary>
  /// Uses the same retry loop as AddElapsedHandler, but with Delegate.Remove. Delegate.Remove drops
  /// the last occurrence of the handler, and it leaves the list unchanged when the handler was
  /// never added.
  /// </summary>
  public void RemoveElapsedHandler(ElapsedHandler handler) {
    ElapsedHandler current = Elapsed;
    ElapsedHandler previous;
    do {
      previous = current;
      ElapsedHandler reduced = (ElapsedHandler) System.Delegate.Remove(previous, handler);
      current = System.Threading.Interlocked.CompareExchange<ElapsedHandler>(ref Elapsed, reduced, previous);
    } while ((object) current != (object) previous);
  }
  /// <summary>
  /// Affects only WriteTrace; the timer runs the same whether tracing is on or off.
  /// </summary>
  public void SetTraceEnabled(bool enabled) {_traceEnabled = enabled;}
  /// <summary>
  /// Shared by all instances and incremented in each constructor. InitTrace reads the current
  /// count, so a prefix rebuilt later by ChangeInterval shows the count at that moment.
  /// </summary>
  public bool GetTraceEnabled() {return _traceEnabled;}private static int _uniqueTimerId;
  /// <summary>
  /// Written only by the two CompareExchange loops. OnElapsed reads it once into a local.
  /// </summary>
  private ElapsedHandler Elapsed;
  
  /// <summary>
  /// Changed only inside UpdateEnabled under _lock. RunTimerLoop checks it on every pass to decide
  /// whether to fire and whether to keep looping.
  /// </summary>
  private bool _enabled;
  private bool _traceEnabled;
  /// <summary>
  /// In milliseconds. It serves both as the wait timeout and as the minimum gap between two Elapsed
  /// events.
  /// </summary>
  private int _interval = 1000;
  private object _lock = new object();
  /// <summary>
  /// RunTimerLoop sets this as its last step. UpdateEnabled resets it before starting a new thread.
  /// </summary>
  protected System.Threading.AutoResetEvent threadIsDead
            = new System.Threading.AutoResetEvent(false);
  /// <summary>
  /// Compared with the current thread inside the loop, so a loop that has been replaced or cleared
  /// stops even if the timer was enabled again quickly.
  /// </summary>
  protected System.Threading.Thread _timerThread;
  /// <summary>
  /// Set on disable so a loop blocked in WaitOne wakes at once instead of waiting out the interval.
  /// </summary>
  protected System.Threading.AutoResetEvent threadShouldExit
            = new System.Threading.AutoResetEvent(false);
  /// <summary>
  /// Trace prefix. Both constructors replace it through InitTrace.
  /// </summary>
  private string stdTraceStart = StringTable.GetString5();
  /// <summary>
  /// Reference time for both the interval check and the elapsed-time traces. It is moved forward by
  /// each fired event and by each LogElapsed call.
  /// </summary>
  private System.DateTime _comparisonTime = System.DateTime.Now;

  /// <summary>
  /// Keeps the default 1000 ms interval and starts disabled; nothing runs until SetEnabled(true).
  /// </summary>
  public IntervalTimer()
        {
            _uniqueTimerId++;
            InitTrace();
        }

        public IntervalTimer(int interval)
        {
            _uniqueTimerId++;
            InitTrace();
            // Runs after InitTrace, and ChangeInterval calls InitTrace again, so the prefix ends
            // up holding the requested interval instead of 1000.
            ChangeInterval(interval);
        }

    /// <summary>
    /// SetEnabled goes through UpdateEnabled, which starts or stops the worker thread; it is more
    /// than a field assignment.
    /// </summary>
    public bool IsEnabled() {return _enabled;}public void SetEnabled(bool enabled) {UpdateEnabled(enabled);}

  /// <summary>
  /// Builds the prefix from the timer count and the current interval placed between fixed table
  /// strings. Call it again whenever _interval changes.
  /// </summary>
  private void InitTrace()
        {
            stdTraceStart = StringTable.CachedString1017()
              + _uniqueTimerId.ToString()
              + StringTable.CachedString1018()
              + _interval.ToString()
              + StringTable.CachedString1019();
        }
        public int GetInterval() { return _interval; }
        public void SetInterval(int interval) { ChangeInterval(interval); }
        /// <summary>
        /// The local copy means a concurrent removal that sets Elapsed to null between the null
        /// test and the call cannot cause a null invocation. Handlers run on the timer thread, not
        /// on the caller's thread.
        /// </summary>
        protected virtual void OnElapsed(ElapsedEventArgs2 args)
        {
            ElapsedHandler handler = Elapsed;
            if (handler != null)
            {
                handler(this, args);
            }
        }
        protected void WriteTrace(string msgStr)
        {
            if (_traceEnabled)
            {
               Logger.H(stdTraceStart + msgStr);
            }
        }
        /// <summary>
        /// Under _lock, traces a change while running with one message. While stopped, it traces
        /// only if the value differs. A running loop picks up the new value at its next WaitOne and
        /// interval comparison.
        /// </summary>
        protected void ChangeInterval(int newIntervalToSet)
        {
            lock (_lock)
            {
                if (_enabled)
                {
                    WriteTrace(StringTable.CachedString1020()
                      + newIntervalToSet.ToString()
                      +StringTable.CachedString1021());
                }
                else if (newIntervalToSet != _interval)
        {
                    WriteTrace(StringTable.CachedString1020()
                          + newIntervalToSet.ToString()
                          + StringTable.CachedString1022());
           }
                _interval = newIntervalToSet;
                InitTrace();
            }
        }
        /// <summary>
        /// Traces the milliseconds since _comparisonTime and then restarts that clock. Because
        /// UpdateEnabled calls this when enabling, the first event comes one full interval after
        /// SetEnabled(true).
        /// </summary>
        public void LogElapsed()
        {
            lock (_lock)
            {
                WriteTrace(StringTable.CachedString1023()
                  + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString(StringTable.GetString326()));
                _comparisonTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Worker thread body, started by UpdateEnabled. It runs until the timer is disabled or
        /// this thread is no longer _timerThread, and then sets threadIsDead.
        /// </summary>
        protected void RunTimerLoop()
        {
            WriteTrace(StringTable.CachedString1024());
            do
            {
                // Returns early if threadShouldExit is signalled. The return value is ignored; the
                // checks below decide whether an event fires.
                threadShouldExit.WaitOne(_interval, false);
                DateTime now = DateTime.Now;
                // Example: _interval 1000, last event at t, WaitOne times out at t+1000 → 1000 >=
                // 1000, so the event fires. When the wait is cut short by a disable, fewer than
                // 1000 ms have passed, nothing fires, and the loop condition then ends the loop.
                if ((now.Subtract(_comparisonTime).TotalMilliseconds >= _interval)
                    && _enabled && _timerThread == System.Threading.Thread.CurrentThread)
                {
                    WriteTrace(StringTable.CachedString1025());
                    // Stamped before the handlers run, so time spent in handlers does not push
                    // back the next event.
                    _comparisonTime = now;
                    ElapsedEventArgs2 timerEvent = new ElapsedEventArgs2();
                    OnElapsed(timerEvent);
                }
            } while (_enabled && _timerThread == System.Threading.Thread.CurrentThread);
            WriteTrace(StringTable.CachedString1026()
              + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString(StringTable.GetString326()));
            // Runs after the final trace, as the loop's last step.
            threadIsDead.Set();
        }
        /// <summary>
        /// Acts only on a real change, so calling SetEnabled(true) twice never starts a second
        /// thread.
        /// </summary>
        protected void UpdateEnabled(bool enabled)
        {
            lock (_lock)
            {
                if (_enabled != enabled)
                {
                    _enabled = enabled;
                    if (_enabled)
                    {
                        WriteTrace(StringTable.CachedString1027());
										// Both events are cleared before the new thread starts, so
										// a leftover exit signal from an earlier disable cannot
										// end the new loop at once.
										threadIsDead.Reset();
                        threadShouldExit.Reset();
                        // Restarts the reference time so the new loop measures from the moment of
                        // enabling.
                        LogElapsed();
                        // Each enable creates a fresh thread; threads are never reused.
                        _timerThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunTimerLoop));
                        _timerThread.Start();
                    }
                    else
                    {
                        WriteTrace(StringTable.CachedString1028());
                        // Wakes the worker, and clearing _timerThread makes its identity check
                        // fail. This returns without waiting for the thread to finish;
                        // threadIsDead reports when it has.
                        threadShouldExit.Set();
                        _timerThread = null;
                    }
                }
            }
        }}
  
  /// <summary>
  /// A name/value pair. Evaluate and FindChoiceValueByName match on name; FindChoiceNameByValue
  /// matches on value.
  /// </summary>
  public class ChoiceItem {
    public string name;
    public string value;
    public ChoiceItem(string name, string value) {
      this.name = name;
      this.value = value;
    }
  }
  /// <summary>
  /// Bounds are kept as text and parsed per value type in IsInRange, so one range can serve
  /// unsigned, signed or hex checks.
  /// </summary>
  public class ValueRange {
    public string min;
    public string max;
    public ValueRange(string min, string max) {
      this.min = min;
      this.max = max;
    }
  }
  /// <summary>
  /// Forward map used by MapValue: Scale * x + Offset. UnmapValue applies the inverse.
  /// </summary>
  public class LinearMap {
    public double Scale = 1d;
    public double Offset;

    public LinearMap(double scale, double offset) {
      Scale = scale;
      Offset = offset;
    }
    /// <summary>
    /// Null or empty text returns defaultValue. Otherwise it first tries the current culture, then
    /// retries with the other decimal mark. Example: "1.5" under a culture that uses comma decimals
    /// fails the first try and then parses as "1,5". When both tries fail, it logs and returns the
    /// default.
    /// </summary>
    public static double ParseDouble(string text, double defaultValue) {
      if(string.IsNullOrEmpty(text))
      {
        return defaultValue;
      }

      double val = 0;
      bool res = double.TryParse(text.Trim(), out val);

      if(!res)
      {
        // Only one swap is tried, chosen by which mark the text contains. If it contains neither,
        // there is no retry.
        if(text.IndexOf('.') >= 0)
        {
          res = double.TryParse(text.Trim().Replace('.', ','), out val);
        }
        else if(text.IndexOf(',') >= 0)
        {
          res = double.TryParse(text.Trim().Replace(',', '.'), out val);
        }
      }

      if(res)
      {
        return val;
      }

      // Logs the text together with its length, so hidden whitespace in it can be seen.
      Logger.E(StringTable.CachedString1029()
        + text
        + StringTable.CachedString1030()
        + text.Length.ToString()
        +StringTable.CachedString1031());
      return defaultValue;
    }
    /// <summary>
    /// An unparseable or empty text gives 1, which leaves values unscaled.
    /// </summary>
    public void SetScale(string text) 
    {
      Scale = ParseDouble(text, 1d);
    }

    /// <summary>
    /// An unparseable or empty text gives 0, which leaves values unshifted.
    /// </summary>
    public void SetOffset(string text) 
    {
     Offset = ParseDouble(text, 0d);
    }
    public LinearMap(string scale, string offset)
    {
      SetScale(scale);
      SetOffset(offset);
    }

  }
  /// <summary>
  /// A validation rule: value type, regex, optional linear map, choices and ranges. ResultValue,
  /// SelChoiceName and SelChoiceValue are written by RuleEvaluator, not by Parse.
  /// </summary>
  public class ValidationRule {
    public string ValueType;
    public string regex;

    public LinearMap Linear = null;
    /// <summary>
    /// Stays null until the first AddChoice. The counting helpers treat null as zero entries.
    /// </summary>
    public List<ChoiceItem> choices = null;
    public List<ValueRange> ranges = null;

    /// <summary>
    /// Set only when Evaluate succeeds; it holds the checked value after choice lookup and
    /// unmapping.
    /// </summary>
    public string ResultValue = null;
    public string SelChoiceName = null;
    public string SelChoiceValue = null;

    public ValidationRule() { }

    /// <summary>
    /// The default type is the same string GetValueType falls back to, and ValidateByType and
    /// IsInRange accept it unconditionally.
    /// </summary>
    public void Reset() {
      ValueType = StringTable.CachedString1032();
      regex = StringTable.GetString5();
      Linear = null;
      choices = null;
      ranges = null;
      ResultValue = null;
      SelChoiceName = null;
      SelChoiceValue = null;
    }
    /// <summary>
    /// Duplicates are kept. The lookups return the first match, so a later duplicate is never
    /// reached.
    /// </summary>
    public void AddChoice(string name, string value) {
      if(choices == null) {
        choices = new List<ChoiceItem>();
      }
      choices.Add(new ChoiceItem(name, value));
    }
    public void AddRange(string min, string max) {
      if(ranges == null) {
        ranges = new List<ValueRange>();
      }
      ranges.Add(new ValueRange(min, max));
    }

    /// <summary>
    /// Returns the table default when doc is null or when doc.c throws, so a missing key never
    /// aborts Parse.
    /// </summary>
    private string GetConfigValue(Messaging.d doc, string key)
    {
      string result = StringTable.GetString5();
      if(doc == null)
      {
        return result;
      }

      try
      {
        result = doc.c(key);
      }
      catch (Exception)
      {
        
      }
      return result;
    }

    /// <summary>
    /// Normalizes the text by replacing several table strings with one replacement, trims it, and
    /// hands it to config.A. A nonzero result returns false. Only after that does it Reset and fill
    /// every field.
    /// </summary>
    public bool Parse(string source) {
      source = source.Replace(StringTable.GetString131(), StringTable.GetString35()).Replace(StringTable.GetString215(), StringTable.GetString35()).Replace(StringTable.CachedString1033(), StringTable.GetString35());
      source = source.Replace(StringTable.GetString192(), StringTable.GetString35()).Replace(StringTable.GetString192(), StringTable.GetString35());

      source = source.Trim();

      Messaging.d config = new Messaging.d();
      int r = (int)config.A(source);
      if(r != 0) {
        return false;
      }

      // Reset comes after the zero check, so a failed Parse leaves the rule's earlier contents
      // unchanged.
      Reset();

      ValueType = GetConfigValue(config, StringTable.CachedString1034());
      regex = GetConfigValue(config, StringTable.CachedString1035());

      // The linear block is used only when its key exists and its text is longer than 6
      // characters. Scale and offset are read from their own keys. An identity map, scale 1 with
      // offset 0, is dropped to null, so MapValue and UnmapValue return the text unchanged.
      if(config.B(StringTable.CachedString1036())) {
        string linear = config.c(StringTable.CachedString1036());
        if(linear != null && linear.Length > 6) {
          Linear = new LinearMap(1, 0);
          Linear.SetScale(config.c(StringTable.CachedString1037()));
          Linear.SetOffset(config.c(StringTable.CachedString1038()));
          // Example: scale "1" with an empty offset gives 1 and 0, so Linear becomes null again.
          if(Linear.Scale == 1 && Linear.Offset == 0) {
            Linear = null;
          }
        }
      }

      if(config.B(StringTable.CachedString1039())) {
        // Each name returned for the choices key becomes one choice. Its value is read from the
        // key made of a fixed prefix plus that name.
        foreach (string choiceName in config.b(StringTable.CachedString1039())) {
          AddChoice(choiceName, config.c(StringTable.CachedString1040() + choiceName));
        }
      }

      // Reads ranges by index from 0 and stops at the first index whose key text is empty.
      // Example: entries 0 and 1 present, entry 2 empty → two ranges added and index ends at 3. A
      // gap in the numbering ends the list.
      if(config.B(StringTable.CachedString1041())) {
        int index = 0;
        // Seeded with a non-empty string so the while loop runs at least once.
        string rStart = StringTable.CachedString1042();
        string rStr = StringTable.GetString5();
        while(rStart.Length > 0) {
          rStr = StringTable.CachedString1043() + index.ToString() + StringTable.GetString212();
          rStart = config.c(rStr);
          if(rStart.Length > 0) {
            AddRange(config.c(rStr + StringTable.CachedString1044()), config.c(rStr + StringTable.CachedString1045()));
          }
          index++;
        }
      }
      return true;
    }

    /// <summary>
    /// Writes an optional leading separator when bSpace is true, then the key between two table
    /// strings.
    /// </summary>
    private void AppendKey(System.Text.StringBuilder sb
      , bool bSpace, string str) 
    {
      if(bSpace)
      {
        sb.Append(StringTable.GetString105());
      }
      sb.Append(StringTable.GetString166());
      sb.Append(str);
      sb.Append(StringTable.CachedString1046());
    }

    /// <summary>
    /// Key as in AppendKey, then the value between two more table strings. The callers pass bSpace
    /// false for the first entry of a block and true for the rest.
    /// </summary>
    private void AppendKeyValue(System.Text.StringBuilder sb
      , bool bSpace, string str, string str2) 
    {
      AppendKey(sb, bSpace, str);
      sb.Append(StringTable.GetString166());
      sb.Append(str2);
      sb.Append(StringTable.GetString107());
    }

    /// <summary>
    /// Always writes type, regex, a choices block and a ranges list, even when these are empty. The
    /// linear block is written only when Linear is non-null, which matches Parse dropping identity
    /// maps.
    /// </summary>
    public string Serialize() 
    {
      int i = 0;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append(StringTable.GetString220());
      AppendKeyValue(sb, false, StringTable.CachedString1034(), ValueType);
      AppendKeyValue(sb, true, StringTable.CachedString1035(), regex);

      if(Linear != null) 
      {
        AppendKey(sb, true, StringTable.CachedString1036());
        sb.Append(StringTable.CachedString1047());
        // Formatted with the current culture. ParseDouble's decimal-mark swap lets either mark be
        // read back.
        AppendKeyValue(sb, false, StringTable.CachedString1048(), Linear.Scale.ToString());
        AppendKeyValue(sb, true, StringTable.CachedString1049(), Linear.Offset.ToString());
        sb.Append(StringTable.CachedString1050());
      }

      AppendKey(sb, true, StringTable.CachedString1039());
      sb.Append(StringTable.CachedString1047());
      // Only the first choice is written without the separator, so separators fall between entries
      // and never lead.
      if(choices != null && choices.Count > 0) {
        i = 0;
        foreach(ChoiceItem c in choices) {
          if(i == 0) {
            AppendKeyValue(sb, false, c.name, c.value);
          } else {
            AppendKeyValue(sb, true, c.name, c.value);
          }
          i++;
        }
      }
      sb.Append(StringTable.CachedString1050()); 

      AppendKey(sb, true, StringTable.CachedString1041());
      sb.Append(StringTable.CachedString1051());
      if(ranges != null && ranges.Count > 0) {
        i = 0;
        foreach(ValueRange c in ranges) {
          // A separator goes before every range except the first.
          if(i>0) {
            sb.Append(StringTable.GetString105());
          }
          sb.Append(StringTable.GetString99());
          AppendKeyValue(sb, false, StringTable.CachedString1052(), c.min);
          AppendKeyValue(sb, true, StringTable.CachedString1053(), c.max);
          sb.Append(StringTable.GetString108());
          i++;
        }
      }
      sb.Append(StringTable.GetString224());
      sb.Append(StringTable.CachedString1054());

      return sb.ToString();
    }
  }
  /// <summary>
  /// Stateless helpers, apart from the result fields they write onto the ValidationRule passed in.
  /// </summary>
  public static class RuleEvaluator {
    /// <summary>
    /// Lowercases the stored type, so all comparisons against table strings are case-insensitive
    /// for the rule. Null or empty gives the same default Reset uses.
    /// </summary>
    public static string GetValueType(ValidationRule salVldr) {
      string targetType = StringTable.CachedString1032();
      if(!string.IsNullOrEmpty(salVldr.ValueType))
      {
        targetType = salVldr.ValueType.ToLower();
      }
      return targetType;
    }

    /// <summary>
    /// Returns 0 both when parsing fails and when the rule has no choices; the caller cannot tell
    /// the two apart.
    /// </summary>
    public static int ParseChoiceCount(string vldXmlStr) 
    {
      ValidationRule s = new ValidationRule();
      if (!s.Parse(vldXmlStr))
      {
        return 0;
      }
      return CountChoices(s);
    }
    public static int CountChoices(ValidationRule salVldr) 
    {
      if (salVldr.choices == null)
      {
        return 0;
      }

      return salVldr.choices.Count;
    }
    public static int CountRanges(ValidationRule salVldr) 
    {
      if(salVldr.ranges == null) {
        return 0;
      }

      return salVldr.ranges.Count;
    }

    /// <summary>
    /// Returns the empty string when parsing fails but null when no choice matches, so callers can
    /// separate the two cases.
    /// </summary>
    public static string FindNameInRuleText(string value, string vldXml) 
    {
      ValidationRule salVldr = new ValidationRule();
      if(!salVldr.Parse(vldXml)) 
      {
        return string.Empty;
      }
      return FindNameInRule(value, salVldr);
    }

    public static string FindNameInRule(string value, ValidationRule salVldr) 
    {
      return FindChoiceNameByValue(value, salVldr);
    }

    /// <summary>
    /// Finds the first choice whose value equals the given value, using exact ordinal string
    /// equality. Returns null when nothing matches and changes nothing on the rule.
    /// </summary>
    public static string FindChoiceNameByValue(string value, ValidationRule salVldr) 
    {
      string vldResult = null;
      if(CountChoices(salVldr) > 0) 
      {
        foreach(ChoiceItem choice in salVldr.choices) 
        {
          if(choice.value == value) 
          {
            return choice.name;
          }
        }
      }
      return vldResult;
    }

    /// <summary>
    /// Unlike FindNameInRuleText, a parse failure gives null here, the same as no match.
    /// </summary>
    public static string FindValueInRuleText(string value, string vldXml) 
    {
      ValidationRule salVldr = new ValidationRule();
      if(!salVldr.Parse(vldXml)) 
      {
        return null;
      }
      return FindChoiceValueByName(value, salVldr);
    }

    public static string FindValueInRule(string name, ValidationRule salVldr) 
    {
      return FindChoiceValueByName(name, salVldr);
    }

    /// <summary>
    /// On a match, records the chosen name and value on the rule. When nothing matches,
    /// SelChoiceName and SelChoiceValue keep whatever an earlier call set.
    /// </summary>
    public static string FindChoiceValueByName(string name, ValidationRule salVldr) 
    {
      string vldResult = null;
      if(CountChoices(salVldr) > 0) 
      {
        foreach(ChoiceItem choice in salVldr.choices) 
        {
          if(choice.name == name) 
          {
            salVldr.SelChoiceName = choice.name;
            salVldr.SelChoiceValue = choice.value;
            return choice.value;
          }
        }
      }
      return vldResult;
    }
    /// <summary>
    /// Logs the value and type, then checks the value against the type. The when guards are tried
    /// in order. An unknown type gives false; the last group of types is accepted without a check.
    /// </summary>
    public static bool ValidateByType(string aiType, string salValue, ValidationRule salVldr) {
      bool vldResult = false;
      Logger.H(StringTable.CachedString1055()
        + salValue
        + StringTable.CachedString1056()
        + aiType
        +StringTable.GetString21());

      switch (aiType) {
        // Accepts exactly four literal table strings for this type, in two pairs.
        case var _ when aiType == StringTable.CachedString1057():
          if(salValue == StringTable.CachedString1065() || salValue == StringTable.CachedString991()) {
            vldResult = true;
          } else if(salValue == StringTable.StringAt688() || salValue == StringTable.GetString94()) {
            vldResult = true;
          }break;
        case var _ when aiType == StringTable.CachedString1058():
          Regex regText = new Regex(StringTable.CachedString1066());
          vldResult = regText.IsMatch(salValue); break;
        case var _ when aiType == StringTable.CachedString1059():
          Regex regHex = new Regex(StringTable.CachedString1066());
          vldResult = regHex.IsMatch(salValue); break;
        case var _ when aiType == StringTable.CachedString1060():
          Regex regBis = new Regex(StringTable.CachedString1066());
          vldResult = regBis.IsMatch(salValue); break;
        case var _ when aiType == StringTable.CachedString1061():
          Regex regInt = new Regex(StringTable.CachedString1066());
          vldResult = regInt.IsMatch(salValue); break;
        case var _ when aiType == StringTable.CachedString1062():
          Regex regWord = new Regex(StringTable.CachedString1067());
          vldResult = regWord.IsMatch(salValue); break;
        case var _ when aiType == StringTable.CachedString1063():
          Regex regDbl = new Regex(StringTable.CachedString1068());
          vldResult = regDbl.IsMatch(salValue); break;
        // These types pass any value, including an empty one.
        case var _ when aiType == StringTable.CachedString1049():
        case var _ when aiType == StringTable.CachedString843():
        case var _ when aiType == StringTable.CachedString1064():
        case var _ when aiType == StringTable.CachedString1032():
          vldResult = true; break;
      }
      return vldResult;
    }

    /// <summary>
    /// Repeats the replacement until the marker no longer appears at all.
    /// </summary>
    public static string ReplaceAllMarkers(string salValue) 
    {
      while(salValue.IndexOf(StringTable.GetString21()) >= 0)
      {
        salValue = salValue.Replace(StringTable.GetString21(), StringTable.GetString166());
      }
      return salValue;
    }

    /// <summary>
    /// Replaces the markers before parsing. Its first argument reaches Evaluate as the value to
    /// test.
    /// </summary>
    public static bool ValidateText(string aiType, string vldXml) 
    {
      vldXml = ReplaceAllMarkers(vldXml);
      return IsValueAllowed(aiType, vldXml);
    }

    /// <summary>
    /// Uses a fresh rule, so the result fields Evaluate writes are discarded with it.
    /// </summary>
    public static bool IsValueAllowed(string aiType, string vldXml) {
      ValidationRule salVldr = new ValidationRule();
      salVldr.Parse(vldXml);
      return Evaluate(aiType, salVldr);
    }

    /// <summary>
    /// Inverse map (v - Offset) / Scale. Example: Scale 2, Offset 10, "30" → 10. A type containing
    /// 'i' is rounded with Math.Round's default to-even rule: "31" → 10.5 → 10. Text that fails to
    /// parse counts as 0: → (0 - 10) / 2 = -5. Without Linear, the text is returned as is.
    /// </summary>
    public static string UnmapValue(string salValue, ValidationRule salvldr) 
    {
      double ret = double.MinValue;
      if(salvldr.Linear != null)
      {
        string vldrtype = GetValueType(salvldr);
        double factor = salvldr.Linear.Scale;
        double offset = salvldr.Linear.Offset;

        double v = 0;
        v = LinearMap.ParseDouble(salValue.Trim(), 0);

        // Tests for 'i' anywhere in the lowercased type name.
        if(vldrtype.IndexOf('i') >= 0)
        {
          ret = System.Math.Round((v-offset) / factor);
        }
        else
        {
          ret = (v-offset)/factor;
        }
      }
      else
      {
        return salValue;
      }


      return ret.ToString();
    }

    /// <summary>
    /// Forward map Scale * v + Offset. Example: Scale 2, Offset 10, "10" → 30. The number is
    /// formatted and then one table string in it is replaced with another. Without Linear, the text
    /// is returned unchanged.
    /// </summary>
    public static string MapValue(string value, ValidationRule salvldr) {
      double ret = double.MinValue;
      if(salvldr.Linear != null)
      {
        string vldrType = GetValueType(salvldr);
        double factor = salvldr.Linear.Scale;
        double offset = salvldr.Linear.Offset;

        double v = 0;
        v = LinearMap.ParseDouble(value.Trim(), 0);

        if(vldrType.IndexOf('i') >= 0)
        {
          ret = factor * v + offset;
        }
        else
        {
          ret = factor * v + offset;
        }
      }
      else
      {
        return value;
      }

      return ret.ToString().Replace(StringTable.StringAt657(), StringTable.GetString213());
    }

    /// <summary>
    /// TryParse leaves 0 on failure, so text, negative numbers and values too large all become 0.
    /// </summary>
    public static uint ParseUInt(string value)
    {
      uint res = 0;
      uint.TryParse(value.Trim(), out res);
      return res;
    }
        

    public static int ParseInt(string value)
    {
      int res = 0;
      int.TryParse(value.Trim(), out res);
      return res;
    }
    /// <summary>
    /// Convert.ToInt32 parses in the given base. Example: "ff" with base 16 → 255. Any exception,
    /// such as bad digits, overflow or a null value, gives 0.
    /// </summary>
    public static int ParseIntWithDefault(string value, int fromBase)
    {
      int res = 0;
      try
      {
        res = Convert.ToInt32(value.Trim(), fromBase);
      }
      catch (Exception)
      {
        res = 0;
      }
      return res;
    }

    /// <summary>
    /// Inclusive range check whose parsing depends on the type. Example for the unsigned group with
    /// min "0" and max "100": "100" passes and "101" fails, while "abc" parses to 0 and passes.
    /// Bounds that cannot be parsed also become 0.
    /// </summary>
    private static bool IsInRange(string aiType, string salValue, string minStr, string  maxStr) {
      bool ret = false;
      switch (aiType) {
        case var _ when aiType == StringTable.CachedString1057():
          if(salValue == StringTable.CachedString1065() || salValue == StringTable.CachedString991()) {
            ret = true;
          } else if(salValue == StringTable.StringAt688() || salValue == StringTable.GetString94()) {
            ret = true;
          }break;
        case var _ when aiType == StringTable.CachedString1058():
        case var _ when aiType == StringTable.CachedString1059():
        case var _ when aiType == StringTable.CachedString1060():
        case var _ when aiType == StringTable.CachedString1061():
          if(ParseUInt(salValue) < ParseUInt(minStr) || ParseUInt(salValue) > ParseUInt(maxStr)) {
            break;
          }
          ret = true;break;
        case var _ when aiType == StringTable.CachedString1062():
          if(ParseInt(salValue) < ParseInt(minStr) || ParseInt(salValue) > ParseInt(maxStr)) {
            break;
          }
          ret = true;break;
        case var _ when aiType == StringTable.CachedString1063():
          // The value is parsed as hex but the bounds as decimal. Example: value "1f" → 31, bounds
          // "0" and "40" → in range.
          if(ParseIntWithDefault(salValue, 16) < ParseInt(minStr) || ParseIntWithDefault(salValue, 16) > ParseInt(maxStr)) {
            break;
          }
          ret = true;break;
        case var _ when aiType == StringTable.CachedString1049():
        case var _ when aiType == StringTable.CachedString843():
        case var _ when aiType == StringTable.CachedString1064():
        case var _ when aiType == StringTable.CachedString1032():
          ret = true; break;
      }
      return ret;
    }

    /// <summary>
    /// With ranges, the value passes if any one range accepts it; once one matches, the rest are
    /// not checked. Without ranges, three type groups get default bounds from the table. Any other
    /// type passes.
    /// </summary>
    private static bool CheckRanges(string salValue, ValidationRule salVldr) 
    {
      bool ret = true;

      string vldrtype = GetValueType(salVldr);
      if(CountRanges(salVldr) > 0) {
        ret = false;
        foreach(ValueRange range in salVldr.ranges) {
          if(!ret) {
            ret = IsInRange(vldrtype, salValue, range.min, range.max);
          }
        }
      } else {
        string min = string.Empty;
        string max = string.Empty;

        switch(vldrtype) 
        {
          case var _ when vldrtype == StringTable.CachedString1059():
            min = StringTable.GetString94(); max = StringTable.StringAt607(); break;
          case var _ when vldrtype == StringTable.CachedString1060():
            min = StringTable.GetString94(); max = StringTable.CachedString1069(); break;
          case var _ when vldrtype == StringTable.CachedString1058():
          case var _ when vldrtype == StringTable.CachedString1061():
            min = StringTable.GetString94(); max = StringTable.CachedString1070(); break;
        }
        // Types with no default bounds leave max empty and keep ret true.
        if(!string.IsNullOrEmpty(max)) {
          ret = IsInRange(vldrtype, salValue, min, max);
        }
      }

      return ret;
    }

    /// <summary>
    /// Runs the full Evaluate and returns the stored ResultValue. That is the value after choice
    /// lookup and unmapping, not the raw input. A failed check gives null.
    /// </summary>
    public static string GetResultValue(string value, ValidationRule salVldr) 
    {
      string vldValue = null;
      
      if (Evaluate(value, salVldr))
      {
        return salVldr.ResultValue;
      }
      return vldValue;
    }

    /// <summary>
    /// With choices, this looks up a choice name by value. Without them, the value goes through the
    /// forward linear map.
    /// </summary>
    public static string ResolveValue(string value, ValidationRule salVldr) {
      if (CountChoices(salVldr) > 0)
      {
        return FindNameInRule(value, salVldr);
      }
      return MapValue(value, salVldr);
    }

    /// <summary>
    /// Checks a value in steps that each depend on the previous one passing: map a choice name to
    /// its value, unmap linear values for three types, check the type, match the regex, and check
    /// the ranges. On success the checked value is stored in ResultValue.
    /// </summary>
    public static bool Evaluate(string value, ValidationRule salVldr)
    {
      bool vldResult = true;

      string salValue = value;
      string vldrType = GetValueType(salVldr);

      if (CountChoices(salVldr) > 0)
      {
        // Also writes SelChoiceName and SelChoiceValue on the rule as a side effect.
        salValue = FindChoiceValueByName(value, salVldr);
        if (salValue == null)
        {
          vldResult = false;
        }
      }

      if (vldResult)
      {
        if (vldrType == StringTable.CachedString1061() || vldrType == StringTable.CachedString1071() || vldrType == StringTable.CachedString1072())
        {
          // Only these three types are compared after the inverse map. Other types are checked in
          // their mapped form.
          salValue = UnmapValue(salValue, salVldr);
        }
      }

      if(vldResult)
      {
        vldResult = ValidateByType(vldrType, salValue, salVldr);
        if(vldResult && !string.IsNullOrEmpty(salVldr.regex))
        {
          Regex reg = new Regex(salVldr.regex);
          // The regex is matched against the argument exactly as it was passed in, not against the
          // looked-up or unmapped salValue.
          vldResult = reg.IsMatch(value);
        }
        if(vldResult)
        {
          vldResult = CheckRanges(salValue, salVldr);
        }
        if(vldResult)
        {
          // Written only on success, so a failed check leaves the previous ResultValue in place.
          salVldr.ResultValue = salValue;
        }
      }

         return vldResult;
    }
  }
  /// <summary>
  /// Parses four sample rule strings from the table, prints each parse result and its Serialize
  /// output, and then runs the same set of queries against each rule.
  /// </summary>
  public static class RuleDemo {
    private static string vldStr1 = StringTable.CachedString1115();
    private static string vldStr2 = StringTable.CachedString1116();
    private static string vldStr3 = StringTable.km();
    private static string vldStr5 = StringTable.kN();
    public static void RunDemo() {
      bool vldResult = false;

      ValidationRule salVldr = new ValidationRule();

      // Markers are replaced before Parse, the same way ValidateText does it.
      vldResult = salVldr.Parse(RuleEvaluator.ReplaceAllMarkers(vldStr1));
      System.Console.WriteLine(StringTable.CachedString1073() + vldResult.ToString());
      System.Console.WriteLine(StringTable.CachedString1074());
      System.Console.WriteLine(salVldr.Serialize());
      System.Console.WriteLine();

      ValidationRule salVldr2 = new ValidationRule();

      vldResult = salVldr2.Parse(RuleEvaluator.ReplaceAllMarkers(vldStr2));
      System.Console.WriteLine(StringTable.CachedString1075() + vldResult.ToString());
      System.Console.WriteLine(StringTable.CachedString1074());
      System.Console.WriteLine(salVldr2.Serialize());
      System.Console.WriteLine();

      ValidationRule salVldr3 = new ValidationRule();

      vldResult = salVldr3.Parse(RuleEvaluator.ReplaceAllMarkers(vldStr3));
      System.Console.WriteLine(StringTable.CachedString1076() + vldResult.ToString());
      System.Console.WriteLine(StringTable.CachedString1074());
      System.Console.WriteLine(salVldr3.Serialize());
      System.Console.WriteLine();

      ValidationRule salVldr5 = new ValidationRule();

      vldResult = salVldr5.Parse(RuleEvaluator.ReplaceAllMarkers(vldStr5));
      System.Console.WriteLine(StringTable.CachedString1077() + vldResult.ToString());
      System.Console.WriteLine(StringTable.CachedString1074());
      System.Console.WriteLine(salVldr5.Serialize());
      System.Console.WriteLine();

      System.Console.WriteLine(StringTable.CachedString1078());
      System.Console.WriteLine(StringTable.CachedString1079());
      // Evaluate calls here update the first rule's result and selected-choice fields, so later
      // lines read a rule that has already been changed.
      System.Console.WriteLine(StringTable.CachedString1080() + RuleEvaluator.CountChoices(salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1081() + RuleEvaluator.Evaluate(StringTable.StringAt689(), salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1082() + RuleEvaluator.Evaluate(StringTable.CachedString1083(), salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1084() + RuleEvaluator.Evaluate(StringTable.StringAt693(), salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1085() + RuleEvaluator.Evaluate(StringTable.CachedString1086(), salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1087() + RuleEvaluator.Evaluate(StringTable.CachedString1088(), salVldr).ToString());
      System.Console.WriteLine(StringTable.CachedString1089() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt688(), salVldr));
      System.Console.WriteLine(StringTable.CachedString1090() + RuleEvaluator.FindChoiceValueByName(StringTable.CachedString1091(), salVldr));
      System.Console.WriteLine(StringTable.CachedString1092() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt690(), salVldr));
      System.Console.WriteLine(StringTable.CachedString1093() + RuleEvaluator.GetResultValue(StringTable.CachedString1091(), salVldr));
      System.Console.WriteLine(StringTable.CachedString1094() + RuleEvaluator.ResolveValue(StringTable.StringAt688(), salVldr));

      System.Console.WriteLine(StringTable.CachedString1095());
      System.Console.WriteLine(StringTable.CachedString1079());
      System.Console.WriteLine(StringTable.CachedString1080() + RuleEvaluator.CountChoices(salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1081() + RuleEvaluator.Evaluate(StringTable.StringAt689(), salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1082() + RuleEvaluator.Evaluate(StringTable.CachedString1083(), salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1084() + RuleEvaluator.Evaluate(StringTable.StringAt693(), salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1085() + RuleEvaluator.Evaluate(StringTable.CachedString1086(), salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1087() + RuleEvaluator.Evaluate(StringTable.CachedString1088(), salVldr2).ToString());
      System.Console.WriteLine(StringTable.CachedString1089() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt688(), salVldr2));
      System.Console.WriteLine(StringTable.CachedString1090() + RuleEvaluator.FindChoiceValueByName(StringTable.CachedString1091(), salVldr2));
      System.Console.WriteLine(StringTable.CachedString1092() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt690(), salVldr2));
      System.Console.WriteLine(StringTable.CachedString1096() + RuleEvaluator.GetResultValue(StringTable.StringAt692(), salVldr2));
      System.Console.WriteLine(StringTable.CachedString1097() + RuleEvaluator.ResolveValue(StringTable.StringAt693(), salVldr2));

      System.Console.WriteLine(StringTable.CachedString1098());
      System.Console.WriteLine(StringTable.CachedString1079());
      System.Console.WriteLine(StringTable.CachedString1080() + RuleEvaluator.CountChoices(salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1081() + RuleEvaluator.Evaluate(StringTable.StringAt689(), salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1082() + RuleEvaluator.Evaluate(StringTable.CachedString1083(), salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1084() + RuleEvaluator.Evaluate(StringTable.StringAt693(), salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1085() + RuleEvaluator.Evaluate(StringTable.CachedString1086(), salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1087() + RuleEvaluator.Evaluate(StringTable.CachedString1088(), salVldr3).ToString());
      System.Console.WriteLine(StringTable.CachedString1089() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt688(), salVldr3));
      System.Console.WriteLine(StringTable.CachedString1090() + RuleEvaluator.FindChoiceValueByName(StringTable.CachedString1091(), salVldr3));
      System.Console.WriteLine(StringTable.CachedString1092() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt690(), salVldr3));
      System.Console.WriteLine(StringTable.CachedString1099() + RuleEvaluator.GetResultValue(StringTable.CachedString1100(), salVldr3));
      System.Console.WriteLine(StringTable.CachedString1101() + RuleEvaluator.ResolveValue(StringTable.StringAt690(), salVldr3));

      System.Console.WriteLine(StringTable.CachedString1102());
      System.Console.WriteLine(StringTable.CachedString1079());
      System.Console.WriteLine(StringTable.CachedString1080() + RuleEvaluator.CountChoices(salVldr5).ToString());
      // The fifth rule is probed mainly through GetResultValue, which prints the stored checked
      // value, or nothing when a check fails.
      System.Console.WriteLine(StringTable.CachedString1103() + RuleEvaluator.GetResultValue(StringTable.CachedString1104(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1105() + RuleEvaluator.GetResultValue(StringTable.CachedString1106(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1107() + RuleEvaluator.GetResultValue(StringTable.CachedString1108(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1109() + RuleEvaluator.GetResultValue(StringTable.CachedString1110(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1111() + RuleEvaluator.GetResultValue(StringTable.CachedString1112(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1113() + RuleEvaluator.ResolveValue(StringTable.CachedString1114(), salVldr5));

      System.Console.WriteLine(StringTable.CachedString1081() + RuleEvaluator.Evaluate(StringTable.StringAt689(), salVldr5).ToString());
      System.Console.WriteLine(StringTable.CachedString1082() + RuleEvaluator.Evaluate(StringTable.CachedString1083(), salVldr5).ToString());
      System.Console.WriteLine(StringTable.CachedString1084() + RuleEvaluator.Evaluate(StringTable.StringAt693(), salVldr5).ToString());
      System.Console.WriteLine(StringTable.CachedString1085() + RuleEvaluator.Evaluate(StringTable.CachedString1086(), salVldr5).ToString());
      System.Console.WriteLine(StringTable.CachedString1087() + RuleEvaluator.Evaluate(StringTable.CachedString1088(), salVldr5).ToString());
      System.Console.WriteLine(StringTable.CachedString1089() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt688(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1090() + RuleEvaluator.FindChoiceValueByName(StringTable.CachedString1091(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1092() + RuleEvaluator.FindChoiceNameByValue(StringTable.StringAt690(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1099() + RuleEvaluator.GetResultValue(StringTable.CachedString1100(), salVldr5));
      System.Console.WriteLine(StringTable.CachedString1101() + RuleEvaluator.ResolveValue(StringTable.StringAt690(), salVldr5));
    }
  }
}
