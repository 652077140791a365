/*
 * Shows a 3D mesh through an OpenGL context bound to the panel's window and lets the user turn,
 * move and zoom it. Open loads the mesh on a worker thread. Use then runs on the UI thread: it
 * compiles the geometry into one display list, sizes the camera from the bounding box and drops
 * the arrays. OnPaint and Snapshot both draw through Render, which rebuilds the whole view from
 * the yaw, pitch, distance and pan fields that the input handlers change.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

class ModelView : View {
	public override string Hint { get { return Localization.Localize("Drag — rotate · right drag — move · wheel — zoom · W — wireframe · R — reset · right click — menu",
		"Arraste — girar · botão direito — mover · roda — zoom · W — malha · R — redefinir · clique direito — menu",
		"Мышь — вращать · правая кнопка — двигать · колесо — масштаб · W — сетка · R — сброс · щелчок правой — меню"); } }
	/// <summary>
	/// Device context and rendering context from GL.Attach; context stays zero until the handle
	/// exists, and GL calls first make this pair current.
	/// </summary>
	IntPtr dc, context;
	Mesh mesh;
	int list;
	/// <summary>
	/// Load generation: each Open increments it, and a finished load is applied only if its
	/// captured value still matches, so an older, slower load cannot replace a newer one.
	/// </summary>
	int request;
	/// <summary>
	/// Angles are in degrees; radius is half the bounding-box diagonal and scales the start
	/// distance, the clipping planes and the zoom limits.
	/// </summary>
	float yaw = -35, pitch = -60, distance = 1, radius = 1, panX, panY;
	/// <summary>
	/// last feeds the drag deltas; pressed lets OnMouseUp tell a right click from a right drag.
	/// </summary>
	Point last, pressed;
	bool wire;
	string path;
	/// <summary>
	/// Set while loading or after an error; OnPaint shows it instead of the model and Snapshot
	/// returns null.
	/// </summary>
	string message;

	public ModelView() {
		// Opaque skips the background erase: OnPaint either clears with GDI or lets OpenGL cover
		// the whole viewport.
		SetStyle(ControlStyles.Opaque, true);
		DoubleBuffered = false;
	}

	protected override CreateParams CreateParams {
		get { CreateParams p = base.CreateParams; p.ClassStyle |= 0x20; return p; }
	}

	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		context = GL.Attach(Handle, out dc);
	}

	public override void Open(string path) {
		this.path = path;
		int mine = Interlocked.Increment(ref request);
		Release();
		message = Localization.Localize("Loading…", "Carregando…", "Загрузка…");
		Invalidate();
		new Thread(delegate() {
			Mesh loaded = null;
			string error = null;
			try { loaded = Mesh.Load(path); }
			catch (OutOfMemoryException) { error = Localization.Localize("The model is too large for the memory.", "O modelo é grande demais para a memória.", "Модель слишком велика для памяти."); }
			catch (Exception e) { error = e.Message; }
			// Results go back to the UI thread, which owns the context and the fields;
			// InvalidOperationException, raised when the control has no handle any more, is caught
			// so the worker just ends.
			try { BeginInvoke((Action)delegate() {
				if (mine != request) return;
				if (loaded == null) { message = Localization.Localize("Could not open this model.", "Não foi possível abrir este modelo.", "Не удалось открыть эту модель.") + "\n" + error; Invalidate(); return; }
				Use(loaded);
			}); }
			catch (InvalidOperationException) {}
		}) { IsBackground = true }.Start();
	}

	void Release() {
		mesh = null;
		if (list != 0 && context != IntPtr.Zero) {
			GL.wglMakeCurrent(dc, context);
			GL.glDeleteLists(list, 1);
		}
		list = 0;
	}

	void Use(Mesh loaded) {
		mesh = loaded;
		message = null;
		GL.wglMakeCurrent(dc, context);
		// Pinned so GL can read the arrays through raw pointers; in COMPILE mode the
		// Vertices.Length / 3 vertices are copied into the list, which is why the handles are
		// freed after glEndList and the arrays are dropped at the end.
		GCHandle v = GCHandle.Alloc(mesh.Vertices, GCHandleType.Pinned);
		GCHandle n = GCHandle.Alloc(mesh.Normals, GCHandleType.Pinned);
		GL.glEnableClientState(GL.VERTEX_ARRAY);
		GL.glEnableClientState(GL.NORMAL_ARRAY);
		GL.glVertexPointer(3, GL.FLOAT, 0, v.AddrOfPinnedObject());
		GL.glNormalPointer(GL.FLOAT, 0, n.AddrOfPinnedObject());
		list = GL.glGenLists(1);
		GL.glNewList(list, GL.COMPILE);
		GL.glDrawArrays(GL.TRIANGLES, 0, mesh.Vertices.Length / 3);
		GL.glEndList();
		v.Free(); n.Free();

		float dx = mesh.Max[0] - mesh.Min[0], dy = mesh.Max[1] - mesh.Min[1], dz = mesh.Max[2] - mesh.Min[2];
		// For example, a 2 × 2 × 1 box gives sqrt(9) / 2 = 1.5; the floor stops a single-point
		// model from giving 0, which would collapse the near plane and the zoom limits.
		radius = Math.Max(1e-6f, (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) / 2);
		Home();
		Host.Say(string.Format("{0:0.##} × {1:0.##} × {2:0.##}   ·   {3:N0} {4}", dx, dy, dz, mesh.Triangles,
			Localization.Localize("triangles", "triângulos", "треугольников")));
		mesh.Vertices = mesh.Normals = null;
	}

	void Home() {
		yaw = -35; pitch = -60;
		distance = radius * 3.2f;
		panX = panY = 0;
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e) {
		if (mesh == null || message != null) {
			e.Graphics.Clear(BackColor);
			TextRenderer.DrawText(e.Graphics, message ?? "", Font, ClientRectangle, Color.Gray,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
			return;
		}
		Render();
		GL.SwapBuffers(dc);
	}

	void Render() {
		GL.wglMakeCurrent(dc, context);
		int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
		GL.glViewport(0, 0, w, h);
		GL.glClearColor(0.09f, 0.09f, 0.1f, 1);
		GL.glClear(GL.COLOR_BUFFER_BIT | GL.DEPTH_BUFFER_BIT);
		GL.glEnable(GL.DEPTH_TEST);
		GL.glEnable(GL.LIGHTING);
		GL.glEnable(GL.LIGHT0);
		GL.glEnable(GL.LIGHT1);
		GL.glEnable(GL.COLOR_MATERIAL);
		GL.glEnable(GL.NORMALIZE);
		GL.glLightModeli(GL.LIGHT_MODEL_TWO_SIDE, 1);
		GL.glColorMaterial(GL.FRONT_AND_BACK, GL.AMBIENT_AND_DIFFUSE);

		GL.glMatrixMode(GL.PROJECTION);
		GL.glLoadIdentity();
		// For radius 1 at the home distance 3.2, near = max(-0.8, 0.01) = 0.01 and far = 11.2;
		// zoomed out to 40 radii, near = 36 and far = 48, still enclosing the model.
		double near = Math.Max(distance - radius * 4, radius * 0.01), far = distance + radius * 8;
		// A half-height of 0.36 × near gives a vertical field of view of about 40 degrees; side
		// widens it by the aspect ratio.
		double top = near * 0.36;
		double side = top * w / h;
		GL.glFrustum(-side, side, -top, top, near, far);

		GL.glMatrixMode(GL.MODELVIEW);
		GL.glLoadIdentity();
		// Loaded under an identity matrix with w = 0, so both lights are directional and stay
		// fixed to the camera while the model turns; LIGHT1 is a dim fill light.
		GL.glLightfv(GL.LIGHT0, GL.POSITION, new float[] { 0.8f, 0.5f, 0.6f, 0 });
		GL.glLightfv(GL.LIGHT0, GL.DIFFUSE, new float[] { 0.85f, 0.85f, 0.85f, 1 });
		GL.glLightfv(GL.LIGHT1, GL.POSITION, new float[] { -0.6f, -0.1f, 0.4f, 0 });
		GL.glLightfv(GL.LIGHT1, GL.DIFFUSE, new float[] { 0.22f, 0.22f, 0.26f, 1 });

		// Read bottom-up: the box centre moves to the origin, yaw turns about z, pitch turns about
		// x, then distance and pan place the model, so it spins about its own centre.
		GL.glTranslatef(panX, panY, -distance);
		GL.glRotatef(pitch, 1, 0, 0);
		GL.glRotatef(yaw, 0, 0, 1);
		GL.glTranslatef(-(mesh.Min[0] + mesh.Max[0]) / 2, -(mesh.Min[1] + mesh.Max[1]) / 2, -(mesh.Min[2] + mesh.Max[2]) / 2);
		GL.glPolygonMode(GL.FRONT_AND_BACK, wire ? GL.LINE : GL.FILL);
		GL.glColor3f(0.92f, 0.45f, 0.13f);
		GL.glCallList(list);
	}

	Bitmap Snapshot() {
		if (mesh == null || message != null) return null;
		Render();
		int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
		byte[] pixels = new byte[w * h * 4];
		GL.glReadBuffer(GL.BACK);
		GL.glPixelStorei(GL.PACK_ALIGNMENT, 1);
		GL.glReadPixels(0, 0, w, h, GL.BGRA, GL.UNSIGNED_BYTE, pixels);
		Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
		BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
		// GL rows run bottom-up, so row h-1-row fills bitmap row row; copying one row at a time
		// respects the bitmap's stride.
		for (int row = 0; row < h; row++)
			Marshal.Copy(pixels, (h - 1 - row) * w * 4, IntPtr.Add(data.Scan0, row * data.Stride), w * 4);
		bmp.UnlockBits(data);
		Invalidate();
		return bmp;
	}

	string SaveFrame(bool tell) {
		using (Bitmap bmp = Snapshot()) {
			if (bmp == null) return null;
			string folder = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path) + "_view";
			string target = Path.Combine(folder, name + ".png");
			// Tries model_view.png first, then model_view_2.png, model_view_3.png and so on until
			// a name is free.
			for (int i = 2; File.Exists(target); i++) target = Path.Combine(folder, name + "_" + i + ".png");
			try { bmp.Save(target, ImageFormat.Png); }
			catch (Exception e) { Host.Notice(Localization.Localize("Could not save the frame: ", "Não foi possível salvar o quadro: ", "Не удалось сохранить кадр: ") + e.Message); return null; }
			if (tell) Host.Notice(Localization.Localize("Saved ", "Salvo ", "Сохранено ") + Path.GetFileName(target));
			return target;
		}
	}

	void CopyFrame() {
		using (Bitmap bmp = Snapshot()) {
			if (bmp == null) return;
			string dir = Path.Combine(Path.GetTempPath(), "RangerConverter\\clipboard");
			string temp = null;
			try {
				Directory.CreateDirectory(dir);
				foreach (string old in Directory.GetFiles(dir))
					if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-1)) try { File.Delete(old); } catch (IOException) {}
				temp = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + "_view.png");
				bmp.Save(temp, ImageFormat.Png);
			} catch (Exception) { temp = null; }
			Host.Copy(bmp, temp);
		}
	}

	void EditFrame() {
		string target = SaveFrame(false);
		if (target != null && Host.Edit("crop", target, false)) Host.Notice(Localization.Localize("Frame saved and opened in the editor: ",
			"Quadro salvo e aberto no editor: ", "Кадр сохранён и открыт в редакторе: ") + Path.GetFileName(target));
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		Focus();
		last = pressed = e.Location;
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		// Only a right-button release within 4 pixels (|dx| + |dy|) of the press opens the menu;
		// anything farther was a pan drag.
		if (e.Button != MouseButtons.Right || mesh == null || Math.Abs(e.X - pressed.X) + Math.Abs(e.Y - pressed.Y) > 4) return;
		Host.Popup(this, e.Location,
			Localization.Localize("Save frame (PNG)", "Salvar quadro (PNG)", "Сохранить кадр (PNG)") + "\tCtrl+S", (Action)delegate() { SaveFrame(true); },
			Localization.Localize("Copy to clipboard", "Copiar para a área de transferência", "Копировать в буфер обмена") + "\tCtrl+C", (Action)CopyFrame,
			Localization.Localize("Edit this view in the editor", "Editar esta vista no editor", "Редактировать этот вид во внутреннем редакторе") + "\tEnter", (Action)EditFrame);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		if (e.Button == MouseButtons.None) return;
		int dx = e.X - last.X, dy = e.Y - last.Y;
		last = e.Location;
		if (e.Button == MouseButtons.Left) {
			yaw += dx * 0.4f;
			pitch += dy * 0.4f;
		}
		else {
			// Visible height at the model's depth is 0.72 × distance (twice the frustum's 0.36),
			// so this keeps the model under the cursor; distance 4.8 on a 480-pixel panel gives
			// 0.0072 per pixel.
			float scale = distance * 0.72f / Math.Max(1, ClientSize.Height);
			panX += dx * scale;
			panY -= dy * scale;
		}
		Invalidate();
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		// One notch scales distance by 0.85 in or 1.18 out, clamped to 0.2–40 radii; with one step
		// in, 4.8 becomes 4.08.
		distance = Math.Max(radius * 0.2f, Math.Min(radius * 40, distance * (e.Delta > 0 ? 0.85f : 1.18f)));
		Invalidate();
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e) { Home(); }

	public override bool Command(Keys key) {
		if (key == Keys.W) { wire = !wire; Invalidate(); }
		else if (key == Keys.R) Home();
		else if (key == Keys.Up) { pitch -= 10; Invalidate(); }
		else if (key == Keys.Down) { pitch += 10; Invalidate(); }
		else if (key == Keys.A) { yaw -= 10; Invalidate(); }
		else if (key == Keys.D) { yaw += 10; Invalidate(); }
		else if (key == (Keys.S | Keys.Control)) SaveFrame(true);
		else if (key == (Keys.C | Keys.Control)) CopyFrame();
		else if (key == Keys.Enter) EditFrame();
		else return false;
		return true;
	}

	protected override void Dispose(bool disposing) {
		if (context != IntPtr.Zero) {
			// The context is released from this thread before it is deleted.
			GL.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
			GL.wglDeleteContext(context);
			context = IntPtr.Zero;
		}
		base.Dispose(disposing);
	}
}
