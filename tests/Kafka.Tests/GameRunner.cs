using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Kafka.Tests;

/// <summary>
/// Runs Game1 as Program does, on a thread of its own, in the X display that the tests run in;
/// MonoGame makes one game a process. Input comes from xdotool; the game's fields are read and set
/// on its thread, after its Update.
/// </summary>
public sealed class GameRunner : IDisposable
{
    private readonly ConcurrentQueue<(Func<bool> Done, TaskCompletionSource Result)> _waits = new();
    private readonly ManualResetEventSlim _ended = new();
    private Game1 _game = null!;

    public GameRunner()
    {
        var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            try
            {
                using (_game = new Game1())
                {
                    _game.Components.Add(new Probe(_game, this));
                    started.Set();
                    _game.Run();
                }
            }
            finally
            {
                _ended.Set();
            }
        }).Start();
        started.Wait();
        Frame(() => true);
    }

    public bool Exited => _ended.Wait(TimeSpan.FromSeconds(10));

    public string State => Get<object>("gameState").ToString()!;

    /// <summary>
    /// The board as [x, y] cells: the colour of the piece, or -1 where none is shown.
    /// </summary>
    public int[,] Board
    {
        get
        {
            var colours = Cells<int>("color");
            var visible = Cells<bool>("visible");
            for (var x = 0; x < 10; x++)
            {
                for (var y = 0; y < 10; y++)
                {
                    colours[x, y] = visible[x, y] ? colours[x, y] : -1;
                }
            }
            return colours;
        }
        set => Frame(() =>
        {
            foreach (var (x, y, cell) in Pieces())
            {
                cell.GetType().GetField("visible")!.SetValue(cell, value[x, y] >= 0);
                cell.GetType().GetField("color")!.SetValue(cell, Math.Max(value[x, y], 0));
                cell.GetType().GetField("rotateX")!.SetValue(cell, Math.Max(value[x, y], 0) * 72f);
            }
            return true;
        });
    }

    public T[,] Cells<T>(string field)
    {
        var cells = new T[10, 10];
        foreach (var (x, y, cell) in Pieces())
        {
            cells[x, y] = (T)cell.GetType().GetField(field)!.GetValue(cell)!;
        }
        return cells;
    }

    /// <summary>
    /// Completes in the first frame in which the condition holds.
    /// </summary>
    public Task When(Func<bool> condition)
    {
        var result = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _waits.Enqueue((condition, result));
        return result.Task;
    }

    public static void Reached(Task frame)
        => Assert.True(frame.Wait(TimeSpan.FromSeconds(10)), "the game did not reach the expected frame");

    public void Frame(Func<bool> condition) => Reached(When(condition));

    public T Get<T>(string name) => (T)Field(name).GetValue(_game)!;

    public void Set(string name, object value) => Frame(() =>
    {
        var field = Field(name);
        field.SetValue(_game, value is string text && field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : value);
        return true;
    });

    public void Call(string method) => Frame(() =>
    {
        typeof(Game1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_game, null);
        return true;
    });

    public void Press(string key) => Hold("keydown", "keyup", key);

    public void Click() => Hold("mousedown", "mouseup", "1");

    /// <summary>
    /// Posts the quit event that the window system sends when the game's window is closed.
    /// </summary>
    public void CloseWindow()
    {
        var quit = new byte[56];
        BitConverter.GetBytes(0x100).CopyTo(quit, 0);
        SDL_PushEvent(quit);
    }

    public void Dispose()
    {
        if (!_ended.IsSet)
        {
            Frame(() =>
            {
                _game.Exit();
                return true;
            });
            _ended.Wait();
        }
    }

    [DllImport("SDL2-2.0.so.0")]
    private static extern int SDL_PushEvent(byte[] sdlEvent);

    private static FieldInfo Field(string name)
        => typeof(Game1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    private IEnumerable<(int X, int Y, object Cell)> Pieces()
    {
        var data = Get<Array>("kafkaData");
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                yield return (x, y, ((Array)data.GetValue(x)!).GetValue(y)!);
            }
        }
    }

    /// <summary>
    /// The game reads input once a frame, so a press is held across several frames.
    /// </summary>
    private void Hold(string down, string up, string argument)
    {
        var centre = _game.Window.ClientBounds.Center;
        Xdotool("mousemove", $"{centre.X}", $"{centre.Y}");
        Xdotool(down, argument);
        Thread.Sleep(150);
        Xdotool(up, argument);
        Thread.Sleep(100);
    }

    private static void Xdotool(params string[] arguments)
    {
        using var process = Process.Start("xdotool", arguments);
        process.WaitForExit();
    }

    private sealed class Probe(Game game, GameRunner runner) : GameComponent(game)
    {
        public override void Update(GameTime gameTime)
        {
            for (var count = runner._waits.Count; count > 0 && runner._waits.TryDequeue(out var wait); count--)
            {
                if (wait.Done())
                {
                    wait.Result.SetResult();
                }
                else
                {
                    runner._waits.Enqueue(wait);
                }
            }
        }
    }
}

/// <summary>
/// Runs the game's tests in the order of their names, so that closing the window comes last.
/// </summary>
public class ByName : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases)
        where TTestCase : ITestCase
        => testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
}
