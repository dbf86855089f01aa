/*
 * Runs a grid puzzle on XNA: a 10 by 10 board of five-colored pieces, a cursor moved with the
 * arrow keys, and Space cycling the colors of the 3 by 3 block around the cursor. Update drives a
 * state machine that animates the color change, finds same-colored groups of four or more by flood
 * fill, blinks and removes them, drops the pieces above, adds new pieces and checks again. All of
 * these steps share the kafkaData grid and the amount and count fields, and each call advances one
 * frame, so every animation spreads across many Update calls. Draw counts the remaining pieces
 * through GetLeft, which also sets the level and switches to the clear screen at 30 or fewer.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Kafka
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        const int X_MAX = 10; // 初期表示数(X方向)
        const int Y_MAX = 10; // 初期表示数(Y方向)
        /// <summary>
        /// Colors run from 0 to COLOR_MAX-1, and each maps to a rotation of color*72 degrees, so
        /// five colors span one full turn.
        /// </summary>
        const int COLOR_MAX = 5; // 色数
        // ゲームステート
        enum GAME_STATE
        {
            GS_TITLE,	// タイトル表示
            GS_FREE,	// ゲーム中
            GS_ROTATE,	// カフカ回転中
            GS_CHECK,	// カフカチェック中
            GS_BLINK,	// カフカ点滅中
            GS_FALL,	// カフカ落下中
            GS_FALL2,	// カフカ新落下中
            GS_CHECK2,	// カフカチェック2中
            GS_BLINK2,	// カフカ点滅2中
            GS_GAME_CLEAR,	// ゲームクリア
        }
        /// <summary>
        /// Current step of the turn cycle; Update advances it, and Draw picks the screen to show
        /// from it.
        /// </summary>
        GAME_STATE gameState;
        GraphicsDeviceManager graphics; // グラフィックデバイス管理
        SpriteBatch spriteBatch; // スプライト一括処理
        /// <summary>
        /// Cursor cell in grid units, starting near the middle of the board; a z of 1 places the
        /// square in front of the pieces, which sit at z 0.
        /// </summary>
        Vector3 squarePos = new Vector3(5, 5, 1); // 四角の位置
        Model kafkaModel;	// カフカ（モデル）
        Model squareModel;	// 四角（モデル）
        Texture2D titleTex;	// タイトル画面
        Texture2D kafkaTex; // カフカ画面
        Texture2D numberTex;	// 数値画面
        Texture2D gameClearTex; // ゲームクリア画面
        AudioEngine audioEngine; // 音声エンジン
        WaveBank waveBank;	// サウンド データを格納するオブジェクト
        SoundBank soundBank;	// ゲーム内のキュー再生を調整するオブジェクト
        /// <summary>
        /// Number of new pieces added after each check; GetLeft recalculates it from the remaining
        /// count on every frame that draws the board.
        /// </summary>
        int level = 1; // レベル
        /// <summary>
        /// Best (lowest) rotation count at a clear; it starts at 200, and Initialize does not reset
        /// it, so it carries over between games.
        /// </summary>
        int hiScore = 200; // ハイスコア
        /// <summary>
        /// Set while an arrow key is held so that the cursor moves once per press; it is cleared
        /// only on a frame where none of the arrow branches matches.
        /// </summary>
        bool isKeyDown; // キー入力状態判定
        /// <summary>
        /// Indexed [x][y] with y growing upward; row y 0 is the bottom row that pieces fall toward.
        /// </summary>
        KafkaData[][] kafkaData; // カフカ用データ
        /// <summary>
        /// Size of the group found by the last Examine run; SetKafka removes that group only when
        /// this reaches 4.
        /// </summary>
        int amount; // つながっている同じ色のカフカ保存用
        /// <summary>
        /// Frame counter for blinking, reset to 0 each time a blink state is entered.
        /// </summary>
        int count;	// 点滅判定用
        /// <summary>
        /// Rotation count shown as the score; a lower value is better when it is compared with
        /// hiScore.
        /// </summary>
        int times;	// 回転回数

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            gameState = GAME_STATE.GS_TITLE; // ゲームステート初期値
            IsMouseVisible = true;

            
        }

        /// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
        {
            // Seeded from the clock ticks truncated to int, so each start gives a different board.
            Random rnd = new Random((int)DateTime.Now.Ticks); // 乱数生成器
            // カフカ用データの用意
            kafkaData = new KafkaData[X_MAX][];
            for (int i = 0; i < X_MAX; i++)
            {
                kafkaData[i] = new KafkaData[Y_MAX];
                for (int j = 0; j < Y_MAX; j++)
                {

                    kafkaData[i][j] = new KafkaData();
                }
            }
            // カフカデータの作成
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    int temp;
                    // Redraws a color until it differs from all four neighbors, so the board
                    // starts with no touching pair of the same color; unassigned cells still hold
                    // -1 from the KafkaData constructor, so in practice only the left and lower
                    // neighbors constrain the choice.
                    do
                    {
                        temp = rnd.Next(COLOR_MAX);
                    } while (i > 0 && kafkaData[i - 1][j].color == temp || i < X_MAX - 1 && kafkaData[i + 1][j].color == temp
                        || j > 0 && kafkaData[i][j - 1].color == temp || j < Y_MAX - 1 && kafkaData[i][j + 1].color == temp);
                    kafkaData[i][j].color = temp;
                    // The resting angle matches the color, so RotateKafka finds nothing to animate
                    // at the start.
                    kafkaData[i][j].rotateX = temp * 72;
                }
            }

            times = 0; // 回転数初期化

            base.Initialize();
        }

        /// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
        {
            // base.Initialize calls this again after a clear; what was made the first time is kept.
            if (spriteBatch != null)
                return;
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            kafkaModel = Content.Load<Model>("Kafka"); // カフカモデルのインポート
            squareModel = Content.Load<Model>("Square"); // 四角モデルのインポート
            titleTex = Content.Load<Texture2D>("TitleTex"); // タイトルテクスチャのインポート
            kafkaTex = Content.Load<Texture2D>("KafkaTex"); // カフカテクスチャのインポート
            numberTex = Content.Load<Texture2D>("NumberTex"); // 数値テクスチャのインポート
            gameClearTex = Content.Load<Texture2D>("GameClearTex"); // ゲームクリアテクスチャのインポート

            // 音声エンジンの生成
            audioEngine = new AudioEngine("Content\\Audio.xgs");
            waveBank = new WaveBank(audioEngine, "Content\\Wave Bank.xwb");
            // Cue names passed to PlayCue elsewhere in this class are looked up in this bank.
            soundBank = new SoundBank(audioEngine, "Content\\Sound Bank.xsb");
           
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
		{
        }
        /// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            // Arrow keys are tested in a fixed order, so at most one moves the cursor per frame;
            // each range check is made against the position before the step.
            KeyboardState keys = Keyboard.GetState(); // キーボードステート
            if (keys.IsKeyDown(Keys.Left) && squarePos.X >= 0) // ←キー押下と四角の位置による
            {
                // Edge detection: the cursor moves on the first frame of a press, and isKeyDown
                // then blocks further moves until the arrow keys are released.
                if (!isKeyDown) // キー入力前である
                {
                    isKeyDown = true; // キー入力扱いにする
                    --this.squarePos.X; // X座標（左方向）を指定
                }
            }
            else if (keys.IsKeyDown(Keys.Right) && squarePos.X < X_MAX) // →キー押下と四角の位置による
            {
                if (!isKeyDown) // キー入力前である
                {
                    isKeyDown = true; // キー入力扱いにする
                    ++this.squarePos.X; // X座標（右方向）を指定
                }
            }
            else if (keys.IsKeyDown(Keys.Up) && squarePos.Y < Y_MAX) // ↑キー押下と四角の位置による
            {
                if (!isKeyDown) // キー入力前である
                {
                    isKeyDown = true; // キー入力扱いにする
                    ++squarePos.Y; // Y座標（上方向）を指定
                }
            }
            else if (keys.IsKeyDown(Keys.Down) && squarePos.Y >= 0) // ↓キー押下と四角の位置による
            {
                if (!isKeyDown) // キー入力前である
                {
                    isKeyDown = true; // キー入力扱いにする
                    --squarePos.Y; // Y座標（下方向）を指定
                }
            }
            else
                isKeyDown = false;

            // The mouse is read only for the click on the title screen.
            MouseState mouse = Mouse.GetState(); // マウスステート
            switch (gameState)
            {
                case GAME_STATE.GS_TITLE:// タイトル状態のとき
                    if (mouse.LeftButton == ButtonState.Pressed) // マウスの左ボタン押下
                    {
                        gameState = GAME_STATE.GS_FREE; // ゲーム中状態にする
                        soundBank.PlayCue("GameStart"); // ゲームスタートの効果音を鳴らす
                    }
                    break;
                case GAME_STATE.GS_FREE: // ゲーム中状態のとき
                    // Space is read as held, not as a new press, so holding it starts another
                    // rotation as soon as the cycle returns to GS_FREE.
                    if (keys.IsKeyDown(Keys.Space)) // スペースキー押下
                    {
                        // Only the color values change here; the visible turn is animated over the
                        // following frames by RotateKafka.
                        StartRotateKafka(); // カフカを回転させる
                        gameState = GAME_STATE.GS_ROTATE; // ゲーム中状態にする
                        ++times; // 回転回数更新
                        soundBank.PlayCue("Rotate"); // 回転音を鳴らす
                    }
                    break;
                case GAME_STATE.GS_ROTATE: // カフカ回転中状態のとき
                    // Returns true once every piece's angle has reached color*72; one color step
                    // takes 24 frames at 3 degrees each.
                    if (RotateKafka()) // 回転させる
                    {
                        gameState = GAME_STATE.GS_CHECK; // カフカチェック状態にする
                    }
                    break;
                case GAME_STATE.GS_CHECK: // カフカチェック状態のとき
                    // A true result means at least one group of four or more was hidden and marked
                    // for blinking.
                    if (CheckKafka()) // カフカをチェックする
                    {
                        gameState = GAME_STATE.GS_BLINK; // カフカを点滅させる
                        count = 0;
                        soundBank.PlayCue("Point"); // スコアの効果音を鳴らす
                    }
                    else
                    {
                        // New pieces are added even when nothing matched, then dropped into place
                        // in GS_FALL2.
                        NewKafka(); // 新しいカフカを生成する
                        gameState = GAME_STATE.GS_FALL2; // 2度目のカフカを落下開始させる
                    }
                    break;
                case GAME_STATE.GS_BLINK: // カフカ点滅状態のとき
                    // Blinks for 60 frames; count was reset when this state was entered.
                    if (BlinkKafka()) // カフカを点滅させる
                    {
                        gameState = GAME_STATE.GS_FALL; // カフカ１度目の落下開始させる
                    }
                    break;
                case GAME_STATE.GS_FALL: // カフカ１度目の落下状態のとき
                    // FallKafka drops pieces one row per call and returns true only on a frame
                    // where nothing moved.
                    if (FallKafka()) // カフカを落下させる
                    {
                        // New pieces are placed only after the board has settled, so they go into
                        // the gaps left above the fallen stacks.
                        NewKafka(); // 新しいカフカを生成する
                        gameState = GAME_STATE.GS_FALL2; // 2度目のカフカを落下開始させる
                    }
                    break;
                case GAME_STATE.GS_FALL2: // カフカ2度目の落下状態のとき
                    // This second fall settles the pieces just added by NewKafka.
                    if (FallKafka()) // カフカを落下させる
                    {
                        gameState = GAME_STATE.GS_CHECK2; // ２回目のチェック
                    }
                    break;
                case GAME_STATE.GS_CHECK2: // カフカ2回目のチェック状態のとき
                    // Settled pieces may form new groups, so the check repeats; the chain runs
                    // BLINK2, FALL, NewKafka, FALL2, CHECK2 until no group is found.
                    if (CheckKafka()) // カフカをチェックする
                    {
                        gameState = GAME_STATE.GS_BLINK2; // カフカを２度目の点滅開始させる
                        count = 0;
                        soundBank.PlayCue("Point"); // スコアの効果音を鳴らす
                    }
                    else
                    {
                        // Only a check that finds no group returns control to the player.
                        gameState = GAME_STATE.GS_FREE; // ゲーム中状態にする
                    }
                    break;
                case GAME_STATE.GS_BLINK2: // カフカ2度目の点滅状態のとき
                    if (BlinkKafka()) // 2度目のカフカを点滅させる
                    {
                        gameState = GAME_STATE.GS_FALL; // カフカ１度目の落下開始させる
                    }
                    break;
                // This state is entered from GetLeft during Draw, not from Update.
                case GAME_STATE.GS_GAME_CLEAR: // ゲームクリアのとき
                    if (keys.IsKeyDown(Keys.Space)) // スペースキー押下
                    {
                        // Rebuilds the board and resets times; level and hiScore keep their
                        // values, and level is recalculated once the board is drawn again.
                        Initialize(); // 初期化
                        this.gameState = GAME_STATE.GS_TITLE; // タイトル状態にする
                    }
                    break;
            }
            base.Update(gameTime);
        }
        /// <summary>
        /// カフカを回転させる（オリジナルメソッド）
        /// </summary>
        private void StartRotateKafka()
        {
            // Adds one to the color of each cell in the 3 by 3 block around the cursor, wrapping
            // COLOR_MAX-1 back to 0; cells outside the grid are skipped, so fewer cells change at
            // an edge or corner.
            for (int i = -1; i <= 1; i++) // 指定位置周辺のカフカの色を回転させる
            {
                for (int j = -1; j <= 1; j++)
                {
                    int indexX = (int)squarePos.X + i; // X方向位置
                    int indexY = (int)squarePos.Y + j; // Y方向位置
                    if (indexX >= 0 && indexX < X_MAX && indexY >= 0 && indexY < Y_MAX)
                    {
                        ++kafkaData[indexX][indexY].color; // 色変更
                        if (kafkaData[indexX][indexY].color >= COLOR_MAX)
                        {
                            kafkaData[indexX][indexY].color = 0; // 色を0にする
                        }
                    }
                }
            }

        }
        /// <summary>
        /// カフカを回転させる（オリジナルメソッド）
        /// </summary>
        private bool RotateKafka()
        {
            // Returns true only when no piece needed a step this frame.
            bool stop = true; // 全てのカフカが停止してよい
            // 全てのカフカについて回転値が決められている回転値になっているかを調べる
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    // Each frame turns a lagging piece 3 degrees forward, and since 72 and 360 are
                    // multiples of 3, the angle lands exactly on its target; example: going from
                    // color 4 to 0 runs 288, 291 up to 357, then 360 wraps to 0 and matches after
                    // 24 frames.
                    if (kafkaData[i][j].color * 72 != kafkaData[i][j].rotateX)
                    {
                        kafkaData[i][j].rotateX += 3; // 回転値3加算
                        if (kafkaData[i][j].rotateX >= 360)
                        {
                            kafkaData[i][j].rotateX = 0; // 回転値は0にする
                        }
                        stop = false; // まだ停止してはいけない
                    }
                }
            }
            return stop;
        }
        /// <summary>
        /// カフカをチェックする（オリジナルメソッド）
        /// </summary>
        private bool CheckKafka()
        {
            bool done = false; // 一つのカフカでも消えれば true
            // カフカ全てについてチェックし、つながっている同じ色を調べる
            ClearKafkaChangeData();
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    amount = 0; // カフカ数クリア
                    ClearKafkaFinishData();
                    // Flood fills from every cell, including cells already counted in a smaller
                    // group; Examine skips removed and hidden cells, so a removed group is never
                    // counted twice.
                    Examine(i, j, kafkaData[i][j].color);
                    if (SetKafka()) // 指定したカフカを消す
                    {
                        done = true;
                    }
                }
            }
            return done;
        }
        /// <summary>
        /// カフカを消していく（再帰便利メソッド）
        /// </summary>
        /// <param name="x">X座標</param>
        /// <param name="y">Y座標</param>
        /// <param name="color">色</param>
        private void Examine(int x, int y, int color)
        {
            // 完了しているか、できないか
            if (kafkaData[x][y].finish || kafkaData[x][y].change || !kafkaData[x][y].visible) return;

            // The cell is marked before recursing, so a neighbor that leads back here returns at
            // the guard, which keeps the recursion finite; neighbors are compared with the
            // starting color, so the fill stays within one color.
            kafkaData[x][y].finish = true; // カフカ調べ終了
            ++amount; // カフカ数更新
            // 全方向いケールカフカの色チェックで自分の色なら繰り返す
            if (x > 0 && kafkaData[x - 1][y].color == color)
            {
                Examine(x - 1, y, color); // 指定カフカの左側
            }
            if (x < X_MAX - 1 && kafkaData[x + 1][y].color == color)
            {
                Examine(x + 1, y, color); // 指定カフカの右側
            }
            if (y > 0 && kafkaData[x][y - 1].color == color)
            {
                Examine(x, y - 1, color); // 指定カフカの下側
            }
            if (y < Y_MAX - 1 && kafkaData[x][y + 1].color == color)
            {
                Examine(x, y + 1, color); // 指定カフカの上側
            }
        }
        /// <summary>
        /// 変化しているカフカデータのクリア（オリジナルメソッド）
        /// </summary>
        private void ClearKafkaChangeData()
        {
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    kafkaData[i][j].change = false;
                }
            }
        }
        /// <summary>
        /// 完了しているカフカデータのクリア（オリジナルメソッド）
        /// </summary>
        private void ClearKafkaFinishData()
        {
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    kafkaData[i][j].finish = false;
                }
            }
        }
        /// <summary>
        /// チェック完了したカフカのデータを変える（オリジナルメソッド）
        /// </summary>
        private bool SetKafka()
        {
            bool done = false;
            // Every cell still marked finish belongs to the group just filled, since finish was
            // cleared before the fill; example: a group of 3 leaves amount at 3, and nothing
            // changes.
            if (amount >= 4)
            {
                for (int i = 0; i < X_MAX; i++)
                {
                    for (int j = 0; j < Y_MAX; j++)
                    {
                        if (kafkaData[i][j].finish)
                        {
                            kafkaData[i][j].change = true;
                            kafkaData[i][j].visible = false;
                            done = true;
                        }
                    }
                }
            }
            return done;
        }
        /// <summary>
        /// カフカを点滅させる（オリジナルメソッド）
        /// </summary>
        /// <returns>true 点滅終了、false 点滅中</returns>
        private bool BlinkKafka()
        {
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    if (kafkaData[i][j].change)
                    {
                        // These cells start hidden because SetKafka hid them, so odd frames show
                        // them and even frames hide them.
                        kafkaData[i][j].visible = !kafkaData[i][j].visible;
                    }
                }
            }
            // 60 toggles is an even number, so the removed pieces end hidden, which lets FallKafka
            // move pieces down into them.
            if (++count >= 60)
            {
                return true; // 60回行ったら点滅終了
            }
            return false; // 点滅できる
        }
        /// <summary>
        /// カフカを落下させる（オリジナルメソッド）
        /// </summary>
        /// <returns>true 落下なし、false 落下あり</returns>
        private bool FallKafka()
        {
            // Returns true only when a full pass moved nothing.
            bool done = true; // すでにカフカが下にうまっている
            for (int i = 0; i < X_MAX; i++) // カフカすべてについてチェック
            {
                // Starts at row 1 because row 0 has no row below; scanning upward, a piece moved
                // into j-1 leaves j empty for the piece at j+1 in the same pass, so each call
                // lowers a whole stack by one row; example: with a gap at row 2 under rows 3 to 9,
                // one call fills rows 2 to 8 and empties row 9.
                for (int j = 1; j < Y_MAX; j++)
                {
                    if (kafkaData[i][j].visible && !kafkaData[i][j - 1].visible)
                    {
                        kafkaData[i][j].visible = false; // 上のカフカを消す
                        kafkaData[i][j - 1].visible = true; // 下のカフカを表示
                        kafkaData[i][j - 1].color = kafkaData[i][j].color; // 下のカフカの色を決める
                        // The angle is reset to match the copied color, so RotateKafka has nothing
                        // to animate after the fall.
                        kafkaData[i][j - 1].rotateX = kafkaData[i][j].color * 72; // 下のカフカを回転させる
                        done = false; // 落下しているカフカがある
                    }
                }
            }
            return done;
        }
        /// <summary>
        /// レベル数分のカフカを生成する（オリジナルメソッド）
        /// </summary>
        private void NewKafka()
        {
            // This local count shadows the amount field used by the group search.
            int amount = 0; // 新しいカフカ
            Random rnd = new Random((int)DateTime.Now.Ticks); // 乱数生成器
            // The loops index kafkaData[j][i], so i walks the rows from the bottom and j walks the
            // columns; columns with an empty cell in the lowest row are served first.
            for (int i = 0; i < X_MAX; i++)
            {
                for (int j = 0; j < Y_MAX; j++)
                {
                    if (!kafkaData[j][i].visible) // カフカが表示されていない
                    {
                        // The new piece goes into the highest empty cell of that column, and the
                        // following fall moves it down onto the stack.
                        for (int k = Y_MAX - 1; k >= 0; k--) // Y座標の大きい方から小さい方へ
                        {
                            if (!kafkaData[j][k].visible) // 再度表示されていない
                            {
                                int temp = rnd.Next(COLOR_MAX); // 新カフカ生成
                                kafkaData[j][k].color = temp; // カフカの色
                                kafkaData[j][k].rotateX = temp * 72; // カフカの回転
                                kafkaData[j][k].visible = true; // 表示する
                                amount++;
                                break;
                            }
                        }
                    }
                    // Stops after level pieces, for example three at level 3; a full board gets
                    // none.
                    if (amount >= level) return; // 決められた数だけ生成したので終了
                }
            }
        }
        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);

            switch (gameState)
            {
                case GAME_STATE.GS_TITLE: // タイトルのとき
                    spriteBatch.Begin(); // 一括処理開始
                    spriteBatch.Draw(titleTex, Vector2.Zero, Color.White); // 背景を表示
                    spriteBatch.End(); // 一括処理終了
                    base.Draw(gameTime);
                    break;
                case GAME_STATE.GS_GAME_CLEAR: // ゲームクリアのとき
                    spriteBatch.Begin(); // 一括処理開始
                    spriteBatch.Draw(gameClearTex, Vector2.Zero, Color.White); // 背景を表示
                    NumberSprite(times, 400, 363); // 回転回数表示
                    spriteBatch.End(); // 一括処理終了
                    base.Draw(gameTime);
                    break;
                default:
                    spriteBatch.Begin(); // 一括処理開始
                    // The side panel is drawn as sprites before the 3D board.
                    spriteBatch.Draw(kafkaTex, new Vector2(620, 0), Color.White); // カフカボードを表示
                    // GetLeft runs before the level is drawn, so the shown level is current; it
                    // can also switch the state to GS_GAME_CLEAR, and the clear screen then
                    // appears from the next frame.
                    NumberSprite(this.GetLeft(), 640, 90); // 残りカフカ数
                    NumberSprite(level, 640, 195); // レベル表示
                    NumberSprite(times, 640, 300); // 回転数表示
                    NumberSprite(hiScore, 640, 405); // ハイスコア表示
                    spriteBatch.End(); // 一括処理終了
                    // DrawScene only sets lighting and camera matrices on the model's effects; the
                    // meshes are drawn in the loop below with a World matrix for each piece.
                    DrawScene(kafkaModel); // カフカモデルの描画とカメラ視点
                    // カフカの描画
                    for (int i = 0; i < X_MAX; i++)
                    {
                        for (int j = 0; j < Y_MAX; j++)
                        {
                            if (kafkaData[i][j].visible) // カフカを表示する
                            {
                                foreach (ModelMesh mesh in kafkaModel.Meshes)
                                {
                                    foreach (BasicEffect effect in mesh.Effects)
                                    {
                                        // Each visible piece sits at (i, j, 0) in grid units and
                                        // is turned about the X axis by its angle; the shared
                                        // effects get a new World matrix before each mesh draw.
                                        effect.World = Matrix.CreateRotationX(DegreeToRadian(kafkaData[i][j].rotateX))
                                            * Matrix.CreateTranslation(new Vector3(i, j, 0)); // カフカを回転とカフカ位置
                                    }
                                    mesh.Draw(); // カフカの描画
                                }
                            }
                        }
                    }
                    DrawScene(squareModel); // 四角モデルの描画とカメラ視点
                    // 四角の描画
                    foreach (ModelMesh mesh in squareModel.Meshes)
                    {
                        foreach (BasicEffect effect in mesh.Effects)
                        {
                            effect.World = Matrix.CreateTranslation(squarePos); // 四角の位置を設定する
                        }
                        mesh.Draw(); // 四角の描画
                    }

                    base.Draw(gameTime);
                    break;
            }
        }

        /// <summary>
        /// Sets default lighting, a camera at z 130 looking straight down the z axis at (6.2, 4.5),
        /// and a 5 degree field of view, so the distant board shows little perspective; the aspect
        /// ratio follows the current viewport.
        /// </summary>
        private void DrawScene(Model model) // 3Dモデルの描画（オリジナルメソッド）
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.EnableDefaultLighting(); // 標準のライティング設定
                    // ビュー行列の設定
                    effect.View = Matrix.CreateLookAt(new Vector3(6.2f, 4.5f, 130f), new Vector3(6.2f, 4.5f, 0.0f), Vector3.Up);
                    // 射影行列の設定
                    effect.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(5f),
                        (float)GraphicsDevice.Viewport.Width / GraphicsDevice.Viewport.Height, 1, 200);
                }
            }
        }
        /// <summary>
        /// 数値を画像に合わせて３文字で表示する（オリジナルメソッド）
        /// </summary>
        /// <param name="num">数値</param>
        /// <param name="x">表示X座標</param>
        /// <param name="y">表示Y座標</param>
        private void NumberSprite(int num, int x, int y)
        {
            // Digits are 15 by 21 cells in numberTex, and digit d starts at x = 15*d; leading
            // zeros are not drawn, and values of 1000 or more show only their last three digits;
            // example: 205 draws 2 at x, 0 at x+15 and 5 at x+30, while 7 draws one digit at x.
            int count = 0;
            if (num / 100 > 0)
            {
                spriteBatch.Draw(numberTex, new Vector2(x, y), new Rectangle(num / 100 % 10 * 15, 0, 15, 21),
                    Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0); // 指定位置に指定数値を表示する
                count++; //3桁
            }
            // For 100 to 109, num/10 is 10, so a 0 tens digit is still drawn.
            if (num / 10 > 0)
            {
                spriteBatch.Draw(numberTex, new Vector2(x + count * 15, y), new Rectangle(num / 10 % 10 * 15, 0, 15, 21),
                    Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0); // 指定位置に指定数値を表示する
                count++; // 2桁
            }
            spriteBatch.Draw(numberTex, new Vector2(x + count * 15, y), new Rectangle(num % 10 * 15, 0, 15, 21),
                Color.White, 0, Vector2.Zero, 1, SpriteEffects.None, 0); // 1桁

        }
        /// <summary>
        /// 残りカフカ数を数え、レベルアップする（オリジナルメソッド）
        /// </summary>
        /// <returns>残りのカフカ数</returns>
        private int GetLeft()
        {
            int count = 0; // クリアに必要な残りカフカ数
            // カフカを数えてレベルアップする
            for (int j = 0; j < Y_MAX; j++)
            {
                for (int i = 0; i < X_MAX; i++)
                {
                    if (kafkaData[i][j].visible)
                    {
                        count++;
                    }
                }
            }
            // Fewer pieces raise the level, which adds more new pieces per turn: 85 or more gives
            // level 1, 70 to 84 level 2, 55 to 69 level 3, 40 to 54 level 4 and below 40 level 5;
            // example: 62 pieces give level 3.
            if (count >= 85) // 1
            {
                level = 1;
            }
            else if (count >= 70) // 2
            {
                level = 2;
			}
			else if (count >=55) // 3
			{
				level = 3;
			}
			else if (count >= 40) // 4
			{
				level = 4;
			}
			else // 5
			{
				level = 5;
			}

			// Thirty or fewer pieces clears the game; Draw then stops calling this method, so the
			// cue plays once.
			if (count <= 30)
			{
				gameState = GAME_STATE.GS_GAME_CLEAR;  // ゲームクリア状態にする
                // A lower rotation count is better, so the starting 200 is beaten by any clear in
                // fewer than 200 rotations.
                if (this.hiScore > this.times)
                {
                    this.hiScore = this.times;  // ハイスコア更新
                }
                soundBank.PlayCue("GameClear"); // ゲームクリアの効果音を鳴らす
            }
            return count;
        }
        /// <summary>
        /// Converts degrees to radians; for example, 72 gives about 1.257.
        /// </summary>
        protected float DegreeToRadian(float degree) // 度数法→弧度法への変換式（オリジナルメソッド）
        {
            return (float)(degree / 360.0f * Math.PI * 2);
        }

    }

    /// <summary>
    /// State of one grid cell; a color of -1 means not yet assigned, and it never equals a real
    /// color in the neighbor check of Initialize.
    /// </summary>
    class KafkaData
    {
        public int color; // 色
        public float rotateX; // X方向回転値（度数）
        public bool visible; // 表示：true
        /// <summary>
        /// True for cells reached by the current flood fill; it is cleared before each start cell.
        /// </summary>
        public bool finish; // つながっている同じ色カフカ判定
        /// <summary>
        /// True for cells removed in the current check; BlinkKafka toggles only these cells.
        /// </summary>
        public bool change; // 変化判定
        public KafkaData()
        {
            color = -1; // 未定義色
            visible = true; // 表示
            finish = false; // 未完了
            change = false; // 未変化
        }
    }
}
