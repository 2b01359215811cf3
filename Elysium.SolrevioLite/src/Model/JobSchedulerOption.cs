/*
 * Declares the switches the scheduler executable accepts: the command-name constants, an
 * ICommandEnvironment that serves a supplied argument array, and two string properties filled from
 * named switches. JobScheduler writes the CommandType values after /Command:, and
 * CreateOptionString looks up properties here to choose between a bare flag and key:value.
 */
using CmdLine;
using System;

namespace Elysium.SolrevioLite.Model
{
  [CommandLineArguments]
  public class JobSchedulerOption : SolrevioProcCommandLineParameter
  {
    /// <summary>
    /// Eight of these values select an input file in EnqueueJob; with ShowTranslationList,
    /// UpdateProgress, SolrevioProcCommand, RunOnMemoryWriter, Start or Exit, inputData is ignored.
    /// </summary>
    public static class CommandType
    {
      public const string CadToCad = "CadToCad";
      public const string CadToCadResume = "CadToCadResume";
      public const string RunScript = "RunScript";
      public const string RunAtsScenario = "RunAtsScenario";
      public const string ShowTranslationList = "ShowTranslationList";
      public const string UpdateProgress = "UpdateProgress";
      public const string UpdateOnMemoryWriterProgress = "UpdateOnMemoryWriterProgress";
      public const string UpdateOnMemoryReaderProgress = "UpdateOnMemoryReaderProgress";
      public const string NotifyOnMemoryWriterTermination = "NotifyOnMemoryWriterTermination";
      public const string NotifyOnMemoryReaderTermination = "NotifyOnMemoryReaderTermination";
      public const string SolrevioProcCommand = "SolrevioProcCommand";
      public const string RunOnMemoryWriter = "RunOnMemoryWriter";
      public const string Start = "Start";
      public const string Exit = "Exit";
    }

    /// <summary>
    /// CommandLineParameter の CommandEnvironment クラスの代替実装クラスです。
    /// </summary>
    public class CommandEnvironment : ICommandEnvironment
    {
      private readonly string[] _args;
      private readonly string _commandLine;
      private readonly string _program;

      /// <summary>
      /// CommandLineProgram.CommandEnvironment クラスのコンストラクタです。
      /// </summary>
      /// <param name="args">コマンドライン引数。argv[0] はアプリケーション名</param>
      public CommandEnvironment(string[] args)
      {
        // The array is stored as given, not copied, so GetCommandLineArgs returns this same
        // instance, or null.
        _args = args;

        // For a null or empty array, both Program and CommandLine stay null.
        if ((_args != null) && (_args.Length > 0))
        {
          _program = _args[0];
          // Elements are joined with single spaces and no re-quoting, so ["app.exe", "a b"] gives
          // app.exe a b.
          _commandLine = String.Join(" ", _args);
        }
      }

      /// <summary>
      /// 生のコマンドライン引数を取得します。
      /// パースせず、生のコマンドライン引数を取得します。
      /// </summary>
      /// <returns>コマンドライン引数リスト</returns>
      public string[] GetCommandLineArgs()
      {
        // コマンドライン引数をそのまま返す
        return _args;
      }

      /// <summary>
      /// 実行したコマンドライン
      /// </summary>
      public string CommandLine
      { get { return _commandLine; } }

      /// <summary>
      /// 実行されたコマンドのパス
      /// </summary>
      public string Program
      { get { return _program; } }
    }

    /// <summary>
    /// Filled from the /SolrevioProcCommandType: switch that ConvertSolrevioProcToJobScheduler writes
    /// in place of a forwarded /Command: argument.
    /// </summary>
    [CommandLineParameter(Command = "SolrevioProcCommandType")]
    public string SolrevioProcCommandType { get; set; }

    /// <summary>
    /// An Identification key in the option dictionary reaches the child as "/Identification:value",
    /// because this property is a string and not a bool.
    /// </summary>
    [CommandLineParameter(Command = "Identification")]
    public string Identification { get; set; }
  }
}
