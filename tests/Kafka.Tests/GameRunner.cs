using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Kafka;
using Microsoft.Xna.Framework;

namespace Kafka.Tests;

/// <summary>
/// Runs Game1 as Program does, on a thread of its own, in the X display the tests run in. Input
/// comes from xdotool; the game's fields are read and set between its frames, on its thread.
/// </summary>
public sealed class GameRunner : IDisposable
{
    /// <summary>
    /// MonoGame binds itself to the first thread that makes a game, so every game runs on this one.
    /// </summary>
    private static readonly BlockingCollection<Action> GameThread = StartGameThread();

    private readonly ManualResetEventSlim _ended = new();
    private readonly ConcurrentQueue<(Func<bool> Done, TaskCompletionSource Result)> _waits = new();
    private Game1 _game = null!;

    public GameRunner()
    {
        var started = new ManualResetEventSlim();
        GameThread.Add(() =>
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
        });
        started.Wait();
        Frame(() => true);
    }

    public bool Exited => _ended.Wait(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Waits for the first frame, after the game's Update, in which the condition holds.
    /// </summary>
    public void Frame(Func<bool> condition, int seconds = 10)
    {
        var result = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _waits.Enqueue((condition, result));
        Assert.True(result.Task.Wait(TimeSpan.FromSeconds(seconds)), "the game did not reach the expected frame");
    }

    public T Get<T>(string name) => (T)Field(name).GetValue(_game)!;

    public void Set(string name, object value) => Frame(() =>
    {
        Field(name).SetValue(_game, value is string text && Field(name).FieldType.IsEnum
            ? Enum.Parse(Field(name).FieldType, text) : value);
        return true;
    });

    public string State => Get<object>("gameState").ToString()!;

    public void Press(string key)
    {
        Xdotool("mousemove", $"{_game.Window.ClientBounds.Center.X}", $"{_game.Window.ClientBounds.Center.Y}");
        Xdotool("keydown", key);
        Thread.Sleep(150);
        Xdotool("keyup", key);
        Thread.Sleep(100);
    }

    public void Click()
    {
        Xdotool("mousemove", $"{_game.Window.ClientBounds.Center.X}", $"{_game.Window.ClientBounds.Center.Y}");
        Xdotool("mousedown", "1");
        Thread.Sleep(150);
        Xdotool("mouseup", "1");
        Thread.Sleep(100);
    }

    /// <summary>
    /// The board as [x, y] cells: colour, or -1 where no piece is shown.
    /// </summary>
    public int[,] Board
    {
        get
        {
            var board = new int[10, 10];
            var data = Get<Array>("kafkaData");
            for (var x = 0; x < 10; x++)
            {
                for (var y = 0; y < 10; y++)
                {
                    var cell = ((Array)data.GetValue(x)!).GetValue(y)!;
                    board[x, y] = (bool)Cell(cell, "visible") ? (int)Cell(cell, "color") : -1;
                }
            }
            return board;
        }
        set => Frame(() =>
        {
            var data = Get<Array>("kafkaData");
            for (var x = 0; x < 10; x++)
            {
                for (var y = 0; y < 10; y++)
                {
                    var cell = ((Array)data.GetValue(x)!).GetValue(y)!;
                    cell.GetType().GetField("visible")!.SetValue(cell, value[x, y] >= 0);
                    cell.GetType().GetField("color")!.SetValue(cell, Math.Max(value[x, y], 0));
                    cell.GetType().GetField("rotateX")!.SetValue(cell, Math.Max(value[x, y], 0) * 72f);
                }
            }
            return true;
        });
    }

    public static object Cell(object cell, string name) => cell.GetType().GetField(name)!.GetValue(cell)!;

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

    private static BlockingCollection<Action> StartGameThread()
    {
        var actions = new BlockingCollection<Action>();
        new Thread(() =>
        {
            foreach (var action in actions.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true }.Start();
        return actions;
    }

    private static FieldInfo Field(string name)
        => typeof(Game1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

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
