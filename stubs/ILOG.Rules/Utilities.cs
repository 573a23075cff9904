// Stand-in for the rule library's ILOG.Rules.Utilities namespace, which can't be had: the compiler's messages and
// the log that hands each of them to its handlers.
using System;
using System.Collections.Generic;

namespace ILOG.Rules.Utilities {
  public enum ErrorMessageSeverity {
    Error,
    Severe,
    Fatal
  }

  public class ErrorMessage {
    public string MessageText { get; set; }
    public ErrorMessageSeverity Severity { get; set; }
    public string FileName { get; set; }
    public int Line { get; set; }

    public string ToString(bool verbose) {
      string text = Severity + ": " + MessageText;
      if (verbose && !string.IsNullOrEmpty(FileName)) {
        return string.Format("{0}({1}): {2}", FileName, Line, text);
      }
      return text;
    }
  }

  public class ErrorMessageEventArgs : EventArgs {
    public ErrorMessageEventArgs(ErrorMessage message) {
      Message = message;
    }

    public ErrorMessage Message { get; }
  }

  public interface IErrorMessageHandler {
    void MessageAdded(object sender, ErrorMessageEventArgs args);
  }

  public class ErrorMessageLog {
    private readonly List<IErrorMessageHandler> _handlers = new List<IErrorMessageHandler>();

    public void Add(IErrorMessageHandler handler) {
      _handlers.Add(handler);
    }

    public void Add(object sender, ErrorMessage message) {
      ErrorMessageEventArgs args = new ErrorMessageEventArgs(message);
      foreach (IErrorMessageHandler handler in _handlers) {
        handler.MessageAdded(sender, args);
      }
    }
  }
}
