/*
 * Implements an immediate-mode 2D drawing surface. Draw calls append records to a command list and
 * a batch list; Flush replays both, in call order, into a GDI+ back buffer. Present copies that
 * into a front buffer, which the window's Paint handler shows. Window event handlers update the
 * mouse and key state, and Present resets the per-frame parts of that state, so the click,
 * pressed-key and delta queries cover only events since the last swap. The cube and .obj
 * wireframes share one rotate-and-project routine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The native window of the init_window, draw_*, CB-Render, mouse and keyboard built-ins. Draw
/// calls are queued as CbGpuRenderCommand records (procedural batches as CbGpuRenderOperation)
/// and drawn with GDI+ into a back buffer on Flush and on swap; a swap shows the back buffer in the
/// window. In a dry run no window opens: frames are drawn the same way off screen, ShouldClose is
/// true after the first presented frame, and the last frame is saved as a PNG preview.
/// </summary>
internal sealed class CbImmediateUi {
    /// <summary>
    /// Values stored in CbGpuRenderCommand.Kind and dispatched by DrawCommand; any other kind
    /// reaches the brush branch and draws nothing.
    /// </summary>
    private const int CommandClear = 0, CommandFillRect = 1, CommandLine = 2, CommandFillEllipse = 3, CommandText = 4, CommandRectOutline = 5;
    /// <summary>
    /// Values stored in CbGpuRenderOperation.Kind; DrawOperation loops Count times for any kind,
    /// but an unknown kind draws nothing.
    /// </summary>
    private const int OperationStarfield = 1, OperationParticles = 2, OperationRectField = 3, OperationCubeField = 4, OperationSwarm = 5;
    private readonly bool dryRun;
    private readonly List<CbGpuRenderCommand> commands = new List<CbGpuRenderCommand>();
    private readonly List<CbGpuRenderOperation> operations = new List<CbGpuRenderOperation>();
    /// <summary>
    /// Strings for queued text commands; each such command keeps its string's index in X2, so this
    /// list is cleared together with the commands.
    /// </summary>
    private readonly List<string> texts = new List<string>();
    /// <summary>
    /// Fonts cached by pixel size, kept until TrimRetainedMemory disposes them.
    /// </summary>
    private readonly Dictionary<int, Font> fonts = new Dictionary<int, Font>();
    /// <summary>
    /// Loaded wire models keyed by full path, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, CbWireModel> models = new Dictionary<string, CbWireModel>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys currently held; keysPressed holds only keys that went down since the last Present.
    /// </summary>
    private readonly HashSet<Keys> keysDown = new HashSet<Keys>();
    private readonly HashSet<Keys> keysPressed = new HashSet<Keys>();
    private Form window;
    private Bitmap backBuffer;
    private Bitmap frontBuffer;
    private Graphics backGraphics;
    /// <summary>
    /// Color used by every clear of the back buffer in InitWindow and Present.
    /// </summary>
    private int background;
    /// <summary>
    /// Set by the first Present; in a dry run it makes ShouldClose true and makes SavePreviewFrame
    /// save the front buffer.
    /// </summary>
    private bool presented;
    private bool closed;
    private bool mouseDown;
    private bool mouseClicked;
    private Point mouse;
    /// <summary>
    /// Mouse position at the last Present, the baseline for MouseDeltaX and MouseDeltaY.
    /// </summary>
    private Point lastFrameMouse;
    /// <summary>
    /// Tracked so that Cursor.Hide and Cursor.Show are only called on a real change and stay
    /// paired.
    /// </summary>
    private bool cursorHidden;

    internal CbImmediateUi(bool dryRun) {
        this.dryRun = dryRun;
    }

    /// <summary>
    /// Becomes true in InitWindow; Cleanup leaves the buffers in place, so it stays true
    /// afterwards.
    /// </summary>
    internal bool Used { get { return backBuffer != null; } }
    internal string Title { get; private set; }
    internal string RendererBackend { get { return "GDI+"; } }
    internal bool GpuRendererAvailable { get { return false; } }
    /// <summary>
    /// Records queued since the last Flush, commands and batches together.
    /// </summary>
    internal int QueuedRenderCommandCount { get { return commands.Count + operations.Count; } }
    internal int MouseX { get { return mouse.X; } }
    internal int MouseY { get { return mouse.Y; } }
    /// <summary>
    /// For example, the mouse at x 120 now and at x 100 at the last swap gives 20.
    /// </summary>
    internal int MouseDeltaX { get { return mouse.X - lastFrameMouse.X; } }
    internal int MouseDeltaY { get { return mouse.Y - lastFrameMouse.Y; } }

    /// <summary>
    /// Cleanup disposes any earlier window and sets closed, which is then reset here. The back
    /// buffer is cleared to the current background, so a background set before this call applies to
    /// the first frame. In a dry run the method returns before a window exists, and every
    /// window-dependent method below then does nothing.
    /// </summary>
    internal void InitWindow(int width, int height, string title) {
        Cleanup();
        closed = false;
        presented = false;
        Title = title ?? "";
        backBuffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        frontBuffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        backGraphics = Graphics.FromImage(backBuffer);
        backGraphics.SmoothingMode = SmoothingMode.AntiAlias;
        backGraphics.Clear(Rgb(background));
        if (dryRun) return;
        window = new CbImmediateWindow { Text = Title, ClientSize = new Size(width, height), FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        // Paint only ever shows the front buffer, so a half-drawn back buffer never reaches the
        // screen.
        window.Paint += (sender, e) => e.Graphics.DrawImageUnscaled(frontBuffer, 0, 0);
        window.MouseMove += (sender, e) => mouse = e.Location;
        window.MouseDown += (sender, e) => { mouse = e.Location; mouseDown = true; mouseClicked = true; };
        window.MouseUp += (sender, e) => { mouse = e.Location; mouseDown = false; };
        // HashSet.Add returns false while the key is already held, so auto-repeat KeyDown events
        // do not mark the key as pressed again.
        window.KeyDown += (sender, e) => { if (keysDown.Add(e.KeyCode)) keysPressed.Add(e.KeyCode); };
        window.KeyUp += (sender, e) => keysDown.Remove(e.KeyCode);
        // Closing the window is how ShouldClose learns to return true.
        window.FormClosed += (sender, e) => closed = true;
        window.Show();
        // Pumps messages once so the window appears before the caller starts drawing.
        Application.DoEvents();
    }

    /// <summary>
    /// Besides storing the color for future clears, this queues a clear at the current position in
    /// the queue, so anything queued before it in this frame is wiped.
    /// </summary>
    internal void SetBackground(int rgb) {
        background = rgb;
        Queue(CommandClear, 0, 0, 0, 0, rgb, 0);
    }

    internal void HandleEvents() {
        if (window != null) Application.DoEvents();
    }

    /// <summary>
    /// Pumps messages first so that close, mouse and key events are seen. The result is true when
    /// the window was closed, InitWindow never ran, or a dry run has presented one frame.
    /// </summary>
    internal bool ShouldClose() {
        if (window != null) Application.DoEvents();
        return closed || backBuffer == null || (dryRun && presented);
    }

    internal void SwapBuffers() {
        Present();
        // Update forces the invalidated window to repaint at once; SwapBuffersFast leaves the
        // repaint to the message loop.
        if (window != null) window.Update();
    }

    internal void SwapBuffersFast() {
        Present();
    }

    /// <summary>
    /// Draws the queue, shows the frame, and starts the next frame on the background color.
    /// </summary>
    private void Present() {
        // Before InitWindow there is nothing to present, and the queue is left untouched.
        if (backBuffer == null) return;
        Flush();
        // The copy must come before the Clear below, or the shown frame would be blank.
        using (Graphics front = Graphics.FromImage(frontBuffer)) front.DrawImageUnscaled(backBuffer, 0, 0);
        backGraphics.Clear(Rgb(background));
        presented = true;
        // Per-frame input resets only after the frame is drawn, so the next frame sees only new
        // clicks, key presses and mouse movement.
        mouseClicked = false;
        keysPressed.Clear();
        lastFrameMouse = mouse;
        if (window == null) return;
        // Invalidate queues a Paint, and DoEvents lets it run along with pending input events.
        window.Invalidate();
        Application.DoEvents();
    }

    internal void Cleanup() {
        if (window != null) {
            // The cursor clip and hiding are global, so they are released before the window goes
            // away.
            SetCursorLocked(false);
            SetCursorHidden(false);
            window.Dispose();
            window = null;
            Application.DoEvents();
        }
        // Set even in a dry run, which makes ShouldClose return true after Cleanup.
        closed = true;
    }

    /// <summary>
    /// In a dry run, saves the last presented frame (or the frame drawn so far) as a PNG and
    /// returns its path; otherwise returns null.
    /// </summary>
    internal string SavePreviewFrame() {
        if (!dryRun || backBuffer == null) return null;
        // Flush first so the saved image includes anything queued since the last swap. After a
        // Present that queue draws into the back buffer, while the front buffer holds the last
        // shown frame.
        Flush();
        string dir = Path.Combine(Path.GetTempPath(), "RalnoTor", "runtime-ui");
        Directory.CreateDirectory(dir);
        // The name holds the process id, so repeated saves in one process overwrite the same file.
        string path = Path.Combine(dir, "native-frame-" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".png");
        (presented ? frontBuffer : backBuffer).Save(path, ImageFormat.Png);
        return path;
    }

    internal void TrimRetainedMemory() {
        // Both caches refill on next use: models are reloaded from disk and fonts are created
        // again.
        models.Clear();
        foreach (Font font in fonts.Values) font.Dispose();
        fonts.Clear();
    }

    internal bool IsMouseOver(int x, int y, int width, int height) {
        // The bounds are half-open: x 10 with width 5 covers mouse x 10 through 14.
        return mouse.X >= x && mouse.X < x + width && mouse.Y >= y && mouse.Y < y + height;
    }

    internal bool IsMouseClicked() { return mouseClicked; }
    internal bool IsMouseDown() { return mouseDown; }
    internal bool IsKeyDown(string name) { return keysDown.Contains(KeyOf(name)); }
    internal bool IsKeyPressed(string name) { return keysPressed.Contains(KeyOf(name)); }

    private static Keys KeyOf(string name) {
        Keys key;
        // Names are matched case-insensitively to Keys enum names, so "space" gives Keys.Space; a
        // name that does not parse gives Keys.None.
        return Enum.TryParse(name ?? "", true, out key) ? key : Keys.None;
    }

    internal void SetCursorLocked(bool locked) {
        if (window == null) return;
        // The client rectangle is turned into screen coordinates at call time, so the clip does
        // not follow the window if it moves later; Rectangle.Empty removes the clip.
        Cursor.Clip = locked ? window.RectangleToScreen(window.ClientRectangle) : Rectangle.Empty;
    }

    internal void SetCursorHidden(bool hidden) {
        if (window == null || hidden == cursorHidden) return;
        if (hidden) Cursor.Hide(); else Cursor.Show();
        cursorHidden = hidden;
    }

    internal void SetMouseCapture(bool capture, bool hidden) {
        // While capture is set, mouse events keep reaching the window after the pointer leaves it.
        if (window != null) window.Capture = capture;
        SetCursorHidden(hidden);
    }

    /// <summary>
    /// UI mode frees and shows the cursor; leaving it locks and hides the cursor for mouse look.
    /// </summary>
    internal void SetMouseUiMode(bool uiMode) {
        SetCursorLocked(!uiMode);
        SetCursorHidden(!uiMode);
    }

    internal void DrawRect(int x, int y, int width, int height, int rgb) { Queue(CommandFillRect, x, y, width, height, rgb, 0); }
    internal void DrawLine(int x1, int y1, int x2, int y2, int rgb, int width) { Queue(CommandLine, x1, y1, x2, y2, rgb, width); }
    /// <summary>
    /// Like FillEllipse, x and y are the top-left corner of the bounding square, not the centre.
    /// </summary>
    internal void DrawCircle(int x, int y, int diameter, int rgb) { Queue(CommandFillEllipse, x, y, diameter, diameter, rgb, 0); }

    internal void DrawText(int x, int y, string text, int rgb, int size) {
        texts.Add(text ?? "");
        // X2 carries the index of the string in texts, and Width carries the font size in pixels.
        Queue(CommandText, x, y, texts.Count - 1, 0, rgb, size);
    }

    internal void DrawPanel(int x, int y, int width, int height, int fill, int border, int borderWidth) {
        DrawRect(x, y, width, height, fill);
        // The outline is queued after the fill, so it is drawn on top of it.
        if (borderWidth > 0) Queue(CommandRectOutline, x, y, width, height, border, borderWidth);
    }

    internal void DrawBar(int x, int y, int width, int height, double value, double maximum, int fill, int back) {
        // The share is clamped to 0..1, and a maximum of zero or less gives an empty bar. For
        // example, value 30 of 120 on a 200-pixel bar fills 50 pixels.
        double share = maximum > 0 ? Math.Max(0.0, Math.Min(1.0, value / maximum)) : 0.0;
        DrawRect(x, y, width, height, back);
        DrawRect(x, y, (int)Math.Round(width * share), height, fill);
    }

    /// <summary>
    /// A two-color block sprite whose inner band steps down by the animation frame.
    /// </summary>
    internal void DrawSprite(int x, int y, int width, int height, int body, int detail, int frame) {
        DrawRect(x, y, width, height, body);
        // The band is a quarter of the height, at least 1 pixel. With height 32 the band is 8;
        // frame 6 gives Mod 2, so the band starts 16 pixels down. Negative frames wrap through
        // Mod.
        int band = Math.Max(1, height / 4);
        DrawRect(x + width / 4, y + Mod(frame, 4) * band, width / 2, band, detail);
    }

    internal void DrawWorldRect(int worldX, int worldY, int width, int height, int cameraX, int cameraY, int rgb) {
        // World coordinates become screen coordinates by subtracting the camera position.
        DrawRect(worldX - cameraX, worldY - cameraY, width, height, rgb);
    }

    internal void DrawWorldCircle(int worldX, int worldY, int diameter, int cameraX, int cameraY, int rgb) {
        DrawCircle(worldX - cameraX, worldY - cameraY, diameter, rgb);
    }

    internal void DrawGrid(int x, int y, int columns, int rows, int cellWidth, int cellHeight, int rgb) {
        // The loops include the last value, drawing columns+1 and rows+1 one-pixel lines so the
        // outer border is drawn too.
        for (int column = 0; column <= columns; column++) DrawLine(x + column * cellWidth, y, x + column * cellWidth, y + rows * cellHeight, rgb, 1);
        for (int row = 0; row <= rows; row++) DrawLine(x, y + row * cellHeight, x + columns * cellWidth, y + row * cellHeight, rgb, 1);
    }

    internal void DrawTilemap(int x, int y, int columns, int rows, int cellWidth, int cellHeight, int first, int second) {
        for (int row = 0; row < rows; row++) {
            // Checkerboard: cells where row+column is even get first, and the others get second.
            for (int column = 0; column < columns; column++) DrawRect(x + column * cellWidth, y + row * cellHeight, cellWidth, cellHeight, (row + column) % 2 == 0 ? first : second);
        }
    }

    /// <summary>
    /// Batches store only count, frame and colors; single-color kinds pass the same color twice.
    /// The items are generated when the batch is flushed.
    /// </summary>
    internal void DrawStarfield(int count, int frame, int rgb) { QueueOperation(OperationStarfield, count, frame, rgb, rgb); }
    internal void DrawParticles(int count, int frame, int first, int second) { QueueOperation(OperationParticles, count, frame, first, second); }
    internal void DrawRectField(int count, int frame, int first, int second) { QueueOperation(OperationRectField, count, frame, first, second); }
    internal void DrawCubeField(int count, int frame, int rgb) { QueueOperation(OperationCubeField, count, frame, rgb, rgb); }
    internal void DrawPhysicsSwarm(int count, int frame, int rgb) { QueueOperation(OperationSwarm, count, frame, rgb, rgb); }

    /// <summary>
    /// A wire cube turned by angle degrees about the vertical axis and tilted toward the viewer.
    /// </summary>
    internal void DrawCube(int centerX, int centerY, int size, int angle, int rgb, int width) {
        // The unit cube has 12 edges, each queued as a separate line command.
        foreach (Point[] line in CubeLines(centerX, centerY, size, angle)) DrawLine(line[0].X, line[0].Y, line[1].X, line[1].Y, rgb, width);
    }

    /// <summary>
    /// Draws the edges of a Wavefront .obj model (its v and f lines), turned by yaw and pitch in
    /// radians and scaled so that it spans size pixels. Loaded models are kept until
    /// TrimRetainedMemory.
    /// </summary>
    internal void DrawModelWire(string path, int centerX, int centerY, int size, double yaw, double pitch, int rgb, int width) {
        CbWireModel model;
        // The full path is the cache key. Load throws CbVmRuntimeException on unreadable or
        // invalid files, and a failed load is not cached.
        string key = Path.GetFullPath(path);
        if (!models.TryGetValue(key, out model)) {
            model = CbWireModel.Load(key);
            models[key] = model;
        }
        // Model vertices are scaled to a unit span, so size is the on-screen length of the model's
        // largest extent.
        foreach (Point[] line in WireLines(model.Vertices, model.Edges, centerX, centerY, size, yaw, pitch)) DrawLine(line[0].X, line[0].Y, line[1].X, line[1].Y, rgb, width);
    }

    private static List<Point[]> CubeLines(int centerX, int centerY, int size, int angle) {
        // Degrees become radians; the fixed pitch of 0.5 radians tilts the cube so its top face
        // shows.
        return WireLines(CubeCorners, CubeEdges, centerX, centerY, size, angle * Math.PI / 180.0, 0.5);
    }

    /// <summary>
    /// Each vertex is rotated about the vertical axis by yaw, mixing x and z, then tilted by pitch
    /// using the rotated z. It is projected orthographically: depth is dropped, and x and y are
    /// scaled by size. Screen y is negated because it grows downward. For example, (0.5, 0, 0) at
    /// yaw 90 degrees gets x near 0 and z of -0.5. Every edge index must lie within the vertex
    /// array.
    /// </summary>
    private static List<Point[]> WireLines(double[][] vertices, List<int[]> edges, int centerX, int centerY, int size, double yaw, double pitch) {
        double cosYaw = Math.Cos(yaw), sinYaw = Math.Sin(yaw), cosPitch = Math.Cos(pitch), sinPitch = Math.Sin(pitch);
        Point[] points = new Point[vertices.Length];
        for (int i = 0; i < vertices.Length; i++) {
            double x = vertices[i][0] * cosYaw + vertices[i][2] * sinYaw;
            double z = -vertices[i][0] * sinYaw + vertices[i][2] * cosYaw;
            double y = vertices[i][1] * cosPitch - z * sinPitch;
            points[i] = new Point(centerX + (int)Math.Round(x * size), centerY - (int)Math.Round(y * size));
        }
        List<Point[]> lines = new List<Point[]>(edges.Count);
        foreach (int[] edge in edges) lines.Add(new Point[] { points[edge[0]], points[edge[1]] });
        return lines;
    }

    private static readonly double[][] CubeCorners = BuildCubeCorners();
    private static readonly List<int[]> CubeEdges = BuildCubeEdges();

    /// <summary>
    /// Bits 0, 1 and 2 of the index choose the sign of x, y and z; index 5 (binary 101) gives (0.5,
    /// -0.5, 0.5).
    /// </summary>
    private static double[][] BuildCubeCorners() {
        double[][] corners = new double[8][];
        for (int i = 0; i < 8; i++) corners[i] = new double[] { (i & 1) == 0 ? -0.5 : 0.5, (i & 2) == 0 ? -0.5 : 0.5, (i & 4) == 0 ? -0.5 : 0.5 };
        return corners;
    }

    /// <summary>
    /// Each corner links to the corner that has one more bit set, so every edge is added exactly
    /// once from its lower end. Summed over the 8 corners, the clear bits come to 12 edges.
    /// </summary>
    private static List<int[]> BuildCubeEdges() {
        List<int[]> edges = new List<int[]>();
        for (int i = 0; i < 8; i++) {
            for (int bit = 1; bit < 8; bit <<= 1) if ((i & bit) == 0) edges.Add(new int[] { i, i | bit });
        }
        return edges;
    }

    /// <summary>
    /// Draws every queued command and batch into the back buffer, in the order they were queued.
    /// </summary>
    internal void Flush() {
        // Each batch stores the command count at the time it was queued. Before command i is
        // drawn, every batch whose offset equals i is drawn, and the loop runs one step past the
        // last command to draw batches queued at the end. For example, rect, starfield, text draws
        // the starfield between the rect and the text. This works because offsets never decrease
        // in list order between flushes.
        if (backGraphics != null) {
            int next = 0;
            for (int i = 0; i <= commands.Count; i++) {
                for (; next < operations.Count && operations[next].ExplicitOffset == i; next++) DrawOperation(operations[next]);
                if (i < commands.Count) DrawCommand(commands[i]);
            }
        }
        // The queues are cleared even when no back buffer exists, so draw calls made before
        // InitWindow are dropped.
        commands.Clear();
        operations.Clear();
        texts.Clear();
    }

    private void Queue(int kind, int x1, int y1, int x2, int y2, int rgb, int width) {
        // Color is stored as uint; Rgb later ignores the top byte.
        commands.Add(new CbGpuRenderCommand { Kind = kind, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Color = (uint)rgb, Width = width });
    }

    private void QueueOperation(int kind, int count, int frame, int first, int second) {
        operations.Add(new CbGpuRenderOperation { Kind = kind, Count = count, Frame = frame, ColorA = (uint)first, ColorB = (uint)second, ExplicitOffset = commands.Count });
    }

    private void DrawCommand(CbGpuRenderCommand command) {
        Color color = Rgb((int)command.Color);
        if (command.Kind == CommandClear) {
            backGraphics.Clear(color);
            return;
        }
        // For an outline, X2 and Y2 are the width and height rather than an end point.
        if (command.Kind == CommandLine || command.Kind == CommandRectOutline) {
            using (Pen pen = new Pen(color, command.Width)) {
                if (command.Kind == CommandLine) backGraphics.DrawLine(pen, command.X1, command.Y1, command.X2, command.Y2);
                else backGraphics.DrawRectangle(pen, command.X1, command.Y1, command.X2, command.Y2);
            }
            return;
        }
        using (SolidBrush brush = new SolidBrush(color)) {
            if (command.Kind == CommandFillRect) backGraphics.FillRectangle(brush, command.X1, command.Y1, command.X2, command.Y2);
            else if (command.Kind == CommandFillEllipse) backGraphics.FillEllipse(brush, command.X1, command.Y1, command.X2, command.Y2);
            else if (command.Kind == CommandText) backGraphics.DrawString(texts[command.X2], FontOf(command.Width), brush, command.X1, command.Y1);
        }
    }

    /// <summary>
    /// Procedural batches: every position comes from the item index and the frame alone, so the
    /// same call draws the same picture on every run.
    /// </summary>
    private void DrawOperation(CbGpuRenderOperation operation) {
        // a and b are non-negative hashes of the item index with two salts, so each position
        // depends only on the index, the frame and the buffer size.
        int width = backBuffer.Width, height = backBuffer.Height, frame = operation.Frame;
        Color first = Rgb((int)operation.ColorA), second = Rgb((int)operation.ColorB);
        for (int i = 0; i < operation.Count; i++) {
            Color color = i % 2 == 0 ? first : second;
            int a = Hash(i, 1), b = Hash(i, 2);
            if (operation.Kind == OperationStarfield) {
                // Star speed is 1 to 3 from the index; a star is speed pixels square, moves left
                // speed pixels per frame, and wraps across the width. It uses only the first
                // color.
                int speed = 1 + i % 3;
                Fill(first, Mod(a - frame * speed, width), Mod(b, height), speed, speed, false);
            } else if (operation.Kind == OperationParticles) {
                // The angle is a whole degree from a. The distance grows 3 pixels per frame and
                // wraps at half the smaller buffer side. The -2 offsets center the 4-pixel dot;
                // colors alternate by index parity.
                double angle = (a % 360) * Math.PI / 180.0;
                int distance = Mod(b + frame * 3, Math.Max(1, Math.Min(width, height) / 2));
                Fill(color, width / 2 + (int)(Math.Cos(angle) * distance) - 2, height / 2 + (int)(Math.Sin(angle) * distance) - 2, 4, 4, true);
            } else if (operation.Kind == OperationRectField) {
                // Each rectangle moves right 1 to 4 pixels per frame, wrapping over width+40 and
                // shifted by -40 so it enters from off the left edge. Sizes run 12 to 39 by 8 to
                // 27 pixels.
                Fill(color, Mod(a + frame * (1 + i % 4), width + 40) - 40, Mod(b, height), 12 + a % 28, 8 + b % 20, false);
            } else if (operation.Kind == OperationCubeField) {
                using (Pen pen = new Pen(first)) {
                    // Cube sizes run 12 to 35 pixels; the turn is 2 degrees per frame plus 15
                    // degrees per index, so neighbouring cubes differ.
                    foreach (Point[] line in CubeLines(Mod(a, width), Mod(b, height), 12 + i % 24, frame * 2 + i * 15)) backGraphics.DrawLine(pen, line[0], line[1]);
                }
            } else if (operation.Kind == OperationSwarm) {
                // Reflect keeps each 6-pixel dot inside the buffer; horizontal speed is 1 to 5 and
                // vertical speed 1 to 7 pixels per frame.
                Fill(first, Reflect(a + frame * (1 + i % 5), width - 6), Reflect(b + frame * (1 + i % 7), height - 6), 6, 6, true);
            }
        }
    }

    private void Fill(Color color, int x, int y, int width, int height, bool ellipse) {
        using (SolidBrush brush = new SolidBrush(color)) {
            if (ellipse) backGraphics.FillEllipse(brush, x, y, width, height);
            else backGraphics.FillRectangle(brush, x, y, width, height);
        }
    }

    private Font FontOf(int size) {
        Font font;
        if (!fonts.TryGetValue(size, out font)) {
            // Sizes are in pixels, so text height does not depend on screen DPI.
            font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel);
            fonts[size] = font;
        }
        return font;
    }

    private static Color Rgb(int rgb) {
        // Reads 0xRRGGBB and forces full opacity; 0xFF8000 gives (255, 128, 0), and any top byte
        // is ignored.
        return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    private static int Hash(int index, int salt) {
        // Multiply-and-xorshift mixing in unchecked 32-bit arithmetic; masking off the sign bit
        // keeps the result non-negative, so callers can use % directly.
        uint value = unchecked((uint)index * 2654435761u ^ (uint)salt * 40503u);
        value ^= value >> 15;
        value = unchecked(value * 2246822519u);
        value ^= value >> 13;
        return (int)(value & 0x7FFFFFFF);
    }

    private static int Mod(int value, int modulus) {
        // The result always lies in [0, modulus), unlike %; for example Mod(-3, 4) is 1. A modulus
        // of zero or less gives 0.
        if (modulus <= 0) return 0;
        int result = value % modulus;
        return result < 0 ? result + modulus : result;
    }

    /// <summary>
    /// Bounces a position between 0 and span.
    /// </summary>
    private static int Reflect(int value, int span) {
        if (span <= 0) return 0;
        // A triangle wave with period 2*span. With span 10, value 13 gives 20-13 = 7, and value 25
        // wraps to 5.
        int offset = Mod(value, span * 2);
        return offset <= span ? offset : span * 2 - offset;
    }

    private sealed class CbImmediateWindow : Form {
        internal CbImmediateWindow() {
            // DoubleBuffered avoids flicker when Paint blits the frame; KeyPreview lets the form
            // receive key events even when a child control has focus.
            DoubleBuffered = true;
            KeyPreview = true;
        }
    }

    /// <summary>
    /// The vertices of an .obj model centred on the origin and scaled to a unit span, and the edges
    /// of its faces.
    /// </summary>
    private sealed class CbWireModel {
        internal double[][] Vertices;
        internal List<int[]> Edges;

        internal static CbWireModel Load(string path) {
            // Only "v" lines with three coordinates and "f" lines with two or more indexes are
            // read; any other line is skipped, as are extra vertex values.
            List<double[]> vertices = new List<double[]>();
            List<int[]> edges = new List<int[]>();
            HashSet<long> seen = new HashSet<long>();
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception ex) { throw new CbVmRuntimeException("CB-Render.model_wire could not read '" + path + "': " + ex.Message); }
            foreach (string raw in lines) {
                string[] parts = raw.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && parts[0] == "v") {
                    vertices.Add(new double[] { Number(parts[1], path), Number(parts[2], path), Number(parts[3], path) });
                } else if (parts.Length >= 3 && parts[0] == "f") {
                    int[] face = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++) {
                        int index;
                        // A token such as "3/1/2" yields vertex index 3; a zero or non-numeric
                        // index throws.
                        if (!int.TryParse(parts[i].Split('/')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index == 0) throw new CbVmRuntimeException("CB-Render.model_wire found an invalid face in '" + path + "'.");
                        // Negative indexes count back from the last vertex read so far.
                        face[i - 1] = index > 0 ? index - 1 : vertices.Count + index;
                        // An index must name a vertex already read, so a face that refers to later
                        // vertices throws.
                        if (face[i - 1] < 0 || face[i - 1] >= vertices.Count) throw new CbVmRuntimeException("CB-Render.model_wire found a face outside the vertex list in '" + path + "'.");
                    }
                    // Each face vertex joins the next, wrapping to the first. The pair is ordered
                    // low-high and packed into one long, so an edge shared by two faces, in either
                    // direction, is stored once.
                    for (int i = 0; i < face.Length; i++) {
                        int from = Math.Min(face[i], face[(i + 1) % face.Length]), to = Math.Max(face[i], face[(i + 1) % face.Length]);
                        if (seen.Add(((long)from << 32) | (uint)to)) edges.Add(new int[] { from, to });
                    }
                }
            }
            if (vertices.Count == 0) throw new CbVmRuntimeException("CB-Render.model_wire found no vertices in '" + path + "'.");
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] v in vertices) {
                for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], v[k]); max[k] = Math.Max(max[k], v[k]); }
            }
            // The span is the largest bounding-box extent, and 1 replaces zero for a single-point
            // model so the division works. For x 0..4 and y 0..2 the span is 4, x maps to
            // -0.5..0.5 and y to -0.25..0.25.
            double span = Math.Max(max[0] - min[0], Math.Max(max[1] - min[1], max[2] - min[2]));
            if (span <= 0) span = 1;
            foreach (double[] v in vertices) {
                for (int k = 0; k < 3; k++) v[k] = (v[k] - (min[k] + max[k]) / 2) / span;
            }
            return new CbWireModel { Vertices = vertices.ToArray(), Edges = edges };
        }

        private static double Number(string text, string path) {
            double value;
            // The invariant culture makes "1.5" parse on any locale, and NumberStyles.Float also
            // accepts exponents such as 1e-3.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw new CbVmRuntimeException("CB-Render.model_wire found an invalid vertex in '" + path + "'.");
            return value;
        }
    }
}
