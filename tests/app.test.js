// Tests through the built program, started as a user starts it (mono, under Xvfb) with HOME at a
// fresh folder. No browser is registered there, so the program shows its small window at once;
// the last test starts it with stubs/start, which registers one.
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const { spawn, spawnSync, execFileSync } = require("node:child_process");
const fs = require("node:fs");
const http = require("node:http");
const os = require("node:os");
const path = require("node:path");
const { chromium } = require("playwright-core");

const exe = path.join(__dirname, "../src/Slowed_n_Sped_Up_Windows/bin/Debug/net48/SlowedNSpedUp.exe");
// Lower case only: xdotool types the paths into the Save dialog.
const home = path.join(os.tmpdir(), "slowed-" + process.pid);
const dataDir = path.join(home, ".local/share/Slowed n Sped Up");
const runFile = path.join(dataDir, "running.txt");
let app, url, token = "";

const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
async function until(check, ms = 30000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(200)) {
    const value = await check();
    if (value) return value;
  }
  throw new Error("timed out waiting for " + check);
}
function xdotool(...args) {
  try { return execFileSync("xdotool", args, { encoding: "utf8" }).trim(); } catch { return ""; }
}

// Answers the program's Save dialog with a full path, or cancels it when there is none.
async function answerSaveDialog(file) {
  await until(() => xdotool("search", "--name", "Save your song"));
  await sleep(500);
  if (!file) return xdotool("key", "Escape");
  xdotool("type", "--delay", "20", file);
  xdotool("key", "Return");
}

function request(method, address, { headers = {}, body } = {}) {
  return new Promise((resolve, reject) => {
    const req = http.request(url + address.slice(1), { method, headers: { "X-DW-Token": token, ...headers } }, res => {
      const chunks = [];
      res.on("data", chunk => chunks.push(chunk));
      res.on("end", () => resolve({ status: res.statusCode, headers: res.headers, body: Buffer.concat(chunks) }));
    });
    req.on("error", reject);
    req.end(body);
  });
}

// A mono 16-bit WAV file holding a tone.
function toneWav(seconds, rate) {
  const n = seconds * rate, out = Buffer.alloc(44 + n * 2);
  out.write("RIFF", 0); out.writeUInt32LE(36 + n * 2, 4); out.write("WAVEfmt ", 8);
  out.writeUInt32LE(16, 16); out.writeUInt16LE(1, 20); out.writeUInt16LE(1, 22);
  out.writeUInt32LE(rate, 24); out.writeUInt32LE(rate * 2, 28); out.writeUInt16LE(2, 32); out.writeUInt16LE(16, 34);
  out.write("data", 36); out.writeUInt32LE(n * 2, 40);
  for (let i = 0; i < n; i++) out.writeInt16LE(Math.round(12000 * Math.sin(2 * Math.PI * 440 * i / rate)), 44 + i * 2);
  return out;
}

async function start(command, args) {
  // Mono's X input method crashes now and then when the Save dialog's thread makes its window.
  app = spawn(command, args, { env: { ...process.env, HOME: home, MONO_WINFORMS_XIM_STYLE: "disabled" }, cwd: home, stdio: ["ignore", "inherit", "inherit"] });
  app.exited = new Promise(resolve => app.on("exit", resolve));
  url = await until(() => fs.existsSync(runFile) && fs.readFileSync(runFile, "utf8"));
}

// The small window, once it shows.
async function smallWindow(besides, ms) {
  const small = await until(() => xdotool("search", "--onlyvisible", "--name", "^Slowed n Sped Up$").split("\n").find(w => w && w != besides), ms);
  await sleep(500);
  return small;
}

before(async () => {
  fs.mkdirSync(home);
  await start("mono", [exe]);
  await smallWindow();
});

after(() => {
  app.kill();
  spawnSync("pkill", ["-f", "--", "--user-data-dir=" + home]);
  fs.rmSync(home, { recursive: true, force: true });
});

test("start: listens from port 47231 and serves the page with the session's token", async () => {
  const port = +url.match(/^http:\/\/127\.0\.0\.1:(\d+)\/$/)[1];
  assert.ok(port >= 47231 && port < 47251);
  const page = (await request("GET", "/")).body.toString();
  token = page.match(/const TOKEN = "([0-9a-f]{32})"/)[1];
  assert.ok(!page.includes("__DW_TOKEN__"));
});

test("serving: Host check, 404, 405, HEAD, Content-Type and the LAME override", async () => {
  const port = new URL(url).port;
  assert.strictEqual((await request("GET", "/", { headers: { Host: "evil.example:" + port } })).status, 403);
  assert.strictEqual((await request("GET", "/", { headers: { Host: "localhost:" + port } })).status, 200);
  assert.strictEqual((await request("GET", "/missing.js")).status, 404);
  assert.strictEqual((await request("POST", "/", { body: "x" })).status, 405);
  const head = await request("HEAD", "/lame.min.js");
  assert.strictEqual(head.headers["content-type"], "text/javascript; charset=utf-8");
  assert.ok(+head.headers["content-length"] > 100000);
  assert.strictEqual(head.body.length, 0);
  assert.strictEqual((await request("GET", "/index.html")).headers["content-type"], "text/html; charset=utf-8");
  const override = path.join(dataDir, "override", "lame.min.js");
  fs.mkdirSync(path.dirname(override));
  fs.writeFileSync(override, "var newer = 1;");
  assert.strictEqual((await request("GET", "/lame.min.js")).body.toString(), "var newer = 1;");
  fs.rmSync(override);
});

test("save: the Save dialog writes the posted bytes; refusals without the token, a POST or a body", async () => {
  const file = path.join(home, "posted.wav"), bytes = Buffer.from([0, 1, 2, 250, 13, 10]);
  let answer = request("POST", "/__save?name=" + encodeURIComponent("My song.wav"), { body: bytes });
  await answerSaveDialog(file);
  assert.deepStrictEqual(JSON.parse((await answer).body), { saved: true, name: "posted.wav", folder: home });
  assert.deepStrictEqual(fs.readFileSync(file), bytes);
  answer = request("POST", "/__save?name=again.wav", { body: bytes });
  await answerSaveDialog(null);
  assert.deepStrictEqual(JSON.parse((await answer).body), { saved: false });
  assert.strictEqual((await request("POST", "/__save?name=a.wav", { headers: { "X-DW-Token": "no" }, body: bytes })).status, 403);
  assert.strictEqual((await request("GET", "/__save?name=a.wav")).status, 405);
  assert.strictEqual((await request("POST", "/__save?name=a.wav", { body: "" })).status, 413);
});

test("open a link: 204 with the token, 403 without it", async () => {
  const link = "/__open?u=" + encodeURIComponent("https://app-site.example/");
  assert.strictEqual((await request("GET", link)).status, 204);
  assert.strictEqual((await request("GET", link, { headers: { "X-DW-Token": "no" } })).status, 403);
});

test("the page: a tone slowed to 0.80x and saved as WAV, MP3 and video", async () => {
  const browser = await chromium.launch({ executablePath: "/usr/bin/chromium", args: ["--no-sandbox", "--disable-gpu",
    "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"] });
  try {
    const page = await browser.newPage();
    await page.goto(url);
    await page.click("#save");
    assert.strictEqual(await page.textContent("#status"), "Choose a song first.");
    fs.writeFileSync(path.join(home, "tone.wav"), toneWav(2, 44100));
    await page.setInputFiles("#file", path.join(home, "tone.wav"));
    await page.waitForFunction(() => document.getElementById("song").textContent == "tone (0:02)");
    await page.locator("#speed").fill("0.8");
    assert.strictEqual(await page.textContent("#speedText"), "0.80x");
    const saved = {};
    for (const format of ["wav", "mp3", "video"]) {
      await page.selectOption("#format", format);
      const posted = page.waitForRequest(r => r.url().includes("/__save?"));
      await page.click("#save");
      await answerSaveDialog(path.join(home, "out-" + format));
      assert.match(new URL((await posted).url()).searchParams.get("name"), /^tone \(slowed\)\.(wav|mp3|mp4|webm)$/);
      await page.waitForFunction(() => document.getElementById("status").textContent.startsWith("Saved "));
      const name = (await page.textContent("#status")).match(/^Saved (out-.*) in (.*)$/);
      assert.strictEqual(name[2], home);
      saved[format] = fs.readFileSync(path.join(home, name[1]));
    }
    const wav = saved.wav;
    assert.strictEqual(wav.toString("ascii", 0, 4), "RIFF");
    assert.ok(Math.abs(wav.readUInt32LE(40) / wav.readUInt32LE(28) - 2 / 0.8) < 0.01);
    assert.ok(saved.mp3[0] == 0xff && (saved.mp3[1] & 0xe0) == 0xe0);
    assert.ok(saved.video.toString("ascii", 4, 8) == "ftyp" || saved.video.readUInt32BE(0) == 0x1a45dfa3);
  } finally {
    await browser.close();
  }
});

test("quit: the small window's Quit ends the program and removes running.txt", async () => {
  const small = await smallWindow();
  xdotool("mousemove", "--window", small, "319", "96", "click", "1");
  await app.exited;
  assert.ok(!fs.existsSync(runFile));
});

test("with a browser: the page opens in its app window, and again from the small window's button", async () => {
  await start(path.join(__dirname, "../stubs/start"), []);
  const appWindows = () => xdotool("search", "--onlyvisible", "--class", "chromium").split("\n").filter(Boolean);
  const first = await until(() => appWindows()[0]);
  await until(() => xdotool("getwindowname", first) == "Slowed n Sped Up");
  // No lockfile shows the window here, so after 25 s the small window appears beside it.
  const small = await smallWindow(first, 40000);
  xdotool("mousemove", "--window", small, "73", "96", "click", "1");
  await until(() => appWindows().length == 2);
});
