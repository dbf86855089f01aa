/*
 * Drives one shared game through GameRunner by setting its state, board and square position
 * directly, pressing keys, and then waiting for frames in which given states are reached before
 * reading the game's fields. Each test starts from whatever state the previous one left, and most
 * end by waiting for GS_FREE. The tests rely on running in name order, with the closing of the
 * window last.
 */
using Microsoft.Xna.Framework;

namespace Kafka.Tests;

/// <summary>
/// ByName sorts by method name with ordinal comparison, so G1 to G7 run in order. G7 must come last
/// because it ends the one game that the class fixture shares.
/// </summary>
[TestCaseOrderer("Kafka.Tests.ByName", "Kafka.Tests")]
public class GameTests(GameRunner game) : IClassFixture<GameRunner>
{
    /// <summary>
    /// A full board with no two same-coloured neighbours.
    /// </summary>
    private static int[,] Pattern()
    {
        // Each colour is (x + 2y) mod 5. A step right adds 1 and a step up adds 2, so no two
        // neighbours match: (0,0) is 0, (1,0) is 1 and (0,1) is 2.
        var board = new int[10, 10];
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                board[x, y] = (x + 2 * y) % 5;
            }
        }
        return board;
    }

    /// <summary>
    /// The pattern with pieces taken away from the top rows until the given number are left.
    /// </summary>
    private static int[,] Left(int count)
    {
        var board = Pattern();
        // Cells are cleared row by row from the top, left to right: cell c is column c mod 10 of
        // row 9 - c/10. Left(60) empties rows 6–9. Left(31) empties rows 4–9 and columns 0–8 of
        // row 3, leaving only (9,3) in that row.
        for (var cell = 0; cell < 100 - count; cell++)
        {
            board[cell % 10, 9 - cell / 10] = -1;
        }
        return board;
    }

    private void Play(int[,] board, int x, int y)
    {
        // Puts the game in GS_FREE, then lays the board, then places the square at (x, y). Each
        // step runs in a frame of its own on the game thread.
        game.Set("gameState", "GS_FREE");
        game.Board = board;
        game.Set("squarePos", new Vector3(x, y, 1));
    }

    private static void AssertNewBoard(int[,] board)
    {
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                Assert.InRange(board[x, y], 0, 4);
                // The x == 9 and y == 9 checks stop at the edge, where no right or upper neighbour
                // exists.
                Assert.True(x == 9 || board[x, y] != board[x + 1, y], $"same colour right of {x},{y}");
                Assert.True(y == 9 || board[x, y] != board[x, y + 1], $"same colour above {x},{y}");
            }
        }
    }

    [Fact]
    public void G1_LeftClickLeavesTheTitleForTheBoard()
    {
        // Space must not leave the title; only the mouse click does.
        game.Set("gameState", "GS_TITLE");
        game.Press("space");
        Assert.Equal("GS_TITLE", game.State);

        game.Click();

        game.Frame(() => game.State == "GS_FREE");
    }

    [Fact]
    public void G2_ANewBoardHasNoSameColouredNeighboursAndArrowsMoveTheSquareOneStep()
    {
        // Initialize is invoked by reflection on the game thread, so a fresh board is made
        // mid-run.
        game.Call("Initialize");
        AssertNewBoard(game.Board);
        game.Set("gameState", "GS_FREE");
        game.Set("squarePos", new Vector3(5, 5, 1));

        // Right and Up each add 1 to x and to y; Left and Down take it back. z stays 1 throughout.
        game.Press("Right");
        Assert.Equal(new Vector3(6, 5, 1), game.Get<Vector3>("squarePos"));
        game.Press("Up");
        Assert.Equal(new Vector3(6, 6, 1), game.Get<Vector3>("squarePos"));
        game.Press("Left");
        game.Press("Down");
        Assert.Equal(new Vector3(5, 5, 1), game.Get<Vector3>("squarePos"));
    }

    [Fact]
    public void G3_SpaceTurnsTheBlockAroundTheSquareOneColourAndCountsTheTurn()
    {
        var before = Pattern();
        Play(before, 5, 5);
        game.Set("times", 0);
        float[,]? turning = null, turned = null;
        int[,]? after = null;
        // Both waits are queued before the key press so that no frame of GS_ROTATE or GS_CHECK is
        // missed. The assignments inside each condition take a snapshot in that same frame; the !=
        // null only lets them sit in the expression.
        var rotating = game.When(() => game.State == "GS_ROTATE" && (turning = game.Cells<float>("rotateX")) != null);
        var checking = game.When(() => game.State == "GS_CHECK" && (turned = game.Cells<float>("rotateX")) != null
            && (after = game.Board) != null);

        game.Press("space");

        GameRunner.Reached(rotating);
        GameRunner.Reached(checking);
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                // The block is the 3×3 square centred on (5,5). Its colours should each go up by
                // one, wrapping from 4 to 0, and every rotateX should end at colour × 72.
                var inBlock = Math.Abs(x - 5) <= 1 && Math.Abs(y - 5) <= 1;
                Assert.Equal(inBlock ? (before[x, y] + 1) % 5 : before[x, y], after![x, y]);
                Assert.Equal(after[x, y] * 72f, turned![x, y]);
            }
        }
        // During GS_ROTATE the centre's rotateX must not yet equal its final value.
        Assert.NotEqual(after![5, 5] * 72f, turning![5, 5]);
        Assert.Equal(1, game.Get<int>("times"));
        game.Frame(() => game.State == "GS_FREE");
    }

    [Fact]
    public void G4_FourConnectedPiecesBlinkVanishAndThePiecesAboveFall()
    {
        var board = Pattern();
        // Row 0 becomes 0,0,0,1. Turning the block at (1,1) raises the three zeros to 1, giving
        // four 1s at x 0–3, y 0. Their other neighbours, (4,0)=4 and row 1's 3, 4, 0 and 0, keep
        // the group at exactly four.
        board[0, 0] = board[1, 0] = board[2, 0] = 0;
        board[3, 0] = 1;
        Play(board, 1, 1);
        bool[,]? blinking = null;
        int[,]? fallen = null;
        var blink = game.When(() => game.State == "GS_BLINK" && (blinking = game.Cells<bool>("change")) != null);
        var fall = game.When(() => game.State == "GS_FALL2" && (fallen = game.Board) != null);

        game.Press("space");

        GameRunner.Reached(blink);
        GameRunner.Reached(fall);
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                // Only the four cells of the group should blink.
                Assert.Equal(x <= 3 && y == 0, blinking![x, y]);
                var turned = x <= 2 && y <= 2 ? (board[x, y] + 1) % 5 : board[x, y];
                // Columns 0–3 each lose their bottom cell, so every piece there should drop one
                // row. fallen[x,y] should hold what was at y + 1 after the turn, and -1 at the
                // top.
                var above = x <= 2 && y <= 1 ? (board[x, y + 1] + 1) % 5 : y < 9 ? board[x, y + 1] : -1;
                if (x > 3)
                {
                    Assert.Equal(turned, fallen![x, y]);
                }
                else if (x > 0 || y < 9)
                {
                    Assert.Equal(above, fallen![x, y]);
                }
            }
        }
        // (0,9) should hold one new piece, because with 96 pieces left G5's table gives level 1.
        // Columns 1–3 stay empty at the top.
        Assert.InRange(fallen![0, 9], 0, 4);
        game.Frame(() => game.State == "GS_FREE");
    }

    [Theory]
    [InlineData(3, false)]
    [InlineData(5, true)]
    public void G4_OnlyGroupsOfFourOrMoreClear(int size, bool clears)
    {
        (int X, int Y)[] group = [.. new[] { (0, 0), (1, 0), (2, 0), (2, 1), (2, 2) }.Take(size)];
        // Size 3 paints (0,0)–(2,0) with 1, and size 5 adds (2,1) and (2,2). No pattern neighbour
        // of these cells is 1, so the group is exactly that size.
        var board = Pattern();
        foreach (var (x, y) in group)
        {
            board[x, y] = 1;
        }
        Play(board, 5, 5);
        bool[,]? changed = null;
        // Either state counts, whichever one the check leads to. change is read in that same
        // frame.
        var checkedBoard = game.When(() => game.State is "GS_BLINK" or "GS_FALL2"
            && (changed = game.Cells<bool>("change")) != null);

        // The check is entered directly, without a turn, so only the painted group is judged.
        game.Set("gameState", "GS_CHECK");

        GameRunner.Reached(checkedBoard);
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                Assert.Equal(clears && group.Contains((x, y)), changed![x, y]);
            }
        }
        game.Frame(() => game.State == "GS_FREE");
    }

    [Fact]
    public void G4_PiecesFallIntoGapsAndAsManyNewPiecesAsTheLevelDropIn()
    {
        // 58 pieces remain: rows 6–9 are empty, plus holes at (5,2) and (5,3). That count gives
        // level 3, so three new pieces are expected: two at (5,4) and (5,5) after column 5 drops
        // by two, and one at (0,6).
        var board = Left(60);
        board[5, 2] = board[5, 3] = -1;
        Play(board, 5, 5);
        game.Frame(() => game.Get<int>("level") == 3);
        int[,]? landed = null;
        var fallen = game.When(() => game.State == "GS_CHECK2" && (landed = game.Board) != null);

        game.Set("gameState", "GS_FALL");

        GameRunner.Reached(fallen);
        for (var x = 0; x < 10; x++)
        {
            for (var y = 0; y < 10; y++)
            {
                // Column 5's pieces from rows 4 and 5 should land two rows lower.
                if (x == 5 && y is 2 or 3)
                {
                    Assert.Equal(board[5, y + 2], landed![x, y]);
                }
                else if (x == 5 && y is 4 or 5 || x == 0 && y == 6)
                {
                    // The three cells where new pieces are expected may hold any colour.
                    Assert.InRange(landed![x, y], 0, 4);
                }
                else
                {
                    Assert.Equal(board[x, y], landed![x, y]);
                }
            }
        }
        game.Frame(() => game.State == "GS_FREE");
    }

    /// <summary>
    /// Each pair of rows sits on a boundary. The level goes up by one at 84, 69, 54 and 39 pieces
    /// left, in steps of 15.
    /// </summary>
    [Theory]
    [InlineData(85, 1)]
    [InlineData(84, 2)]
    [InlineData(70, 2)]
    [InlineData(69, 3)]
    [InlineData(55, 3)]
    [InlineData(54, 4)]
    [InlineData(40, 4)]
    [InlineData(39, 5)]
    public void G5_ThePanelsLevelRisesAsPiecesRunOut(int left, int level)
    {
        Play(Left(left), 5, 5);

        game.Frame(() => game.Get<int>("level") == level);
        Assert.Equal("GS_FREE", game.State);
    }

    [Fact]
    public void G6_ThirtyPiecesLeftClearTheGameAndTheBestScoreKeepsTheFewestTurns()
    {
        // hiScore starts above times, so the clear should lower it to 7.
        game.Set("hiScore", 200);
        game.Set("times", 7);
        Play(Left(31), 5, 5);
        game.Frame(() => game.Get<int>("level") == 5);
        Assert.Equal("GS_FREE", game.State);

        game.Board = Left(30);
        game.Frame(() => game.State == "GS_GAME_CLEAR");
        Assert.Equal(7, game.Get<int>("hiScore"));

        // A second clear with more turns (9) must leave the best at 7.
        game.Set("times", 9);
        game.Set("gameState", "GS_FREE");
        game.Frame(() => game.State == "GS_GAME_CLEAR");
        Assert.Equal(7, game.Get<int>("hiScore"));

        // Space leaves the clear screen for the title, with a new board and the turn count reset.
        game.Press("space");
        game.Frame(() => game.State == "GS_TITLE");
        AssertNewBoard(game.Board);
        Assert.Equal(0, game.Get<int>("times"));
        Assert.Equal(7, game.Get<int>("hiScore"));
    }

    [Fact]
    public void G7_ClosingTheWindowEndsTheGame()
    {
        // Posts the window system's quit event instead of calling Exit. Exited then waits up to 10
        // s for the game thread to end.
        game.CloseWindow();

        Assert.True(game.Exited);
    }
}
