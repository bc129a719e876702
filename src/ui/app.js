"use strict";
// The setup page. It does no install work itself: every action is a command to the window
// (MainWindow.Handle), and the window's events drive the screens.

const SAM_LICENCE = "2025-11-19";
const preview = window.WISP_UI_PREVIEW === true;
// The only commands the window answers in preview.
const PREVIEW_COMMANDS = ["ready", "log", "drag", "minimize", "close", "snapshot"];
const $ = id => document.getElementById(id);
const sleep = ms => new Promise(r => setTimeout(r, ms));

const pending = new Map();
let nextId = 0;
let info = { testMode: false, auto: false, autoCancel: false };
let current = "";
let readySent = false;
let autoCancelSent = false;
let finished = null;
let chosen = [];
const problems = { install: "", models: "" };
const checks = { install: 0, models: 0 };

/** Sends a command to the window; settles on its answer. */
function call(cmd, args = {}) {
  if (preview && !PREVIEW_COMMANDS.includes(cmd)) return Promise.reject(new Error("Not available in preview."));
  return new Promise((resolve, reject) => {
    const id = String(++nextId);
    pending.set(id, { resolve, reject });
    window.chrome.webview.postMessage({ id, cmd, args });
  });
}

function report(e) {
  call("log", { text: String((e && (e.stack || e.message)) || e) }).catch(() => {});
}
window.addEventListener("error", e => report(e.error || e.message));
window.addEventListener("unhandledrejection", e => report(e.reason));

function show(screen) {
  for (const s of document.querySelectorAll("main > section")) s.hidden = s.id !== screen;
  current = screen;
  if (!readySent) { readySent = true; call("ready"); }
  return call("snapshot", { name: screen }).catch(report);
}

/** The last screen: in auto mode the window exits with what it was, once its snapshot is taken. */
async function end(screen) {
  await show(screen);
  if (info.auto) call("autoDone", { screen, result: finished });
}

/** Runs a command from a button, showing its message or error in the given element. */
async function act(cmd, args, out) {
  try {
    const r = await call(cmd, args);
    if (out) out.textContent = (r && r.message) || "";
    return r;
  } catch (e) {
    if (out) out.textContent = e.message;
    return null;
  }
}

// ---- welcome ----

async function check(kind) {
  const token = ++checks[kind];
  const r = await call("space", { path: $(kind + "-dir").value, kind });
  if (token !== checks[kind]) return;
  problems[kind] = r.problem;
  $(kind + "-problem").textContent = r.problem;
  $("free-space").hidden = !Object.values(problems).some(p => p.startsWith("Not enough space"));
  if (kind === "install" && r.existingModelsDir) {
    $("models-dir").value = r.existingModelsDir;
    await check("models");
  }
}

function drawSystem(s) {
  const gpu = s.gpu ? `${s.gpu} (${s.vramGb} GB)` : "no NVIDIA GPU";
  $("sys").textContent = `${s.os} · ${s.cores} cores · ${s.ramGb} GB memory · ${gpu}`
    + (s.installed ? " · DalbeNix is already installed and will be updated" : "");
  $("no-gpu").hidden = !!s.gpu;
  $("ae-note").textContent = s.afterEffects > 0 ? "" : "(not found on this PC)";
  $("resolve-note").textContent = s.resolve ? "" : "(not found on this PC)";
}

async function install() {
  $("install-error").textContent = "";
  chosen = ["app", ...[...document.querySelectorAll("#components input:checked")].map(c => c.value)];
  if (chosen.includes("samdetect") && !$("sam-agree").checked) {
    $("install-error").textContent = "Accept the SAM 3.1 licence, or untick SAM 3.1 object detection.";
    return;
  }
  // The done screen offers the apps that were chosen.
  $("launch-ae").hidden = !chosen.includes("ae");
  $("launch-resolve").hidden = !chosen.includes("resolve");
  $("log").textContent = "";
  $("install").disabled = true;
  try {
    await call("install", {
      installDir: $("install-dir").value, modelsDir: $("models-dir").value, components: chosen,
      samLicence: $("sam-agree").checked ? SAM_LICENCE : "",
    });
    show("installing");
  } catch (e) {
    $("install-error").textContent = e.message;
    if (info.auto) end("welcome");
  } finally {
    $("install").disabled = false;
  }
}

// ---- after the engine ----

async function downloadModels() {
  $("retry").hidden = true;
  $("models-error").textContent = "";
  show("models");
  if (info.testMode) {
    const r = await call("serverStart");
    $("models-step").textContent = r.error || "The DalbeNix server answered.";
    await sleep(1500);
    return end("done");
  }
  try {
    const started = await call("serverStart");
    if (!started.ok) throw new Error(started.error);
    await call("modelsBusy", { busy: true });
    await call("api", { method: "POST", path: "/models/download" });
    for (;;) {
      await sleep(1000);
      const s = await call("api", { method: "GET", path: "/models/status" });
      $("models-bar").value = s.percent;
      $("models-step").textContent = s.file ? `Downloading ${s.file} (${s.percent}%)` : `${s.percent}%`;
      if (s.error) throw new Error(s.error);
      if (s.done) break;
      if (!s.running) throw new Error("The download stopped.");
    }
    await call("modelsBusy", { busy: false });
    end("done");
  } catch (e) {
    await call("modelsBusy", { busy: false });
    $("models-error").textContent = e.message;
    $("retry").hidden = false;
    if (info.auto) end("models");
  }
}

function failed(r) {
  const error = (r.status && r.status.error) || `Setup stopped (exit code ${r.exitCode}).`;
  $("fail-error").textContent = error;
  $("fail-log").textContent = (r.logTail || []).join("\n");
  end("failed");
}

const events = {
  status(s) {
    $("step").textContent = s.step || "Working…";
    $("bar").value = s.percent || 0;
    $("skip").hidden = !s.skippable;
    if (info.auto && info.autoCancel && !autoCancelSent) { autoCancelSent = true; call("cancel"); }
  },
  log(lines) {
    const log = $("log");
    log.textContent = (log.textContent + lines.join("\n") + "\n").split("\n").slice(-200).join("\n");
    log.scrollTop = log.scrollHeight;
  },
  finished(r) {
    finished = r;
    const phase = r.status && r.status.phase;
    if (phase === "done" && r.exitCode === 0) return downloadModels();
    if (phase !== "cancelled") return failed(r);
    $("cancel-message").textContent = r.rolledBack ? "The files copied so far were removed."
      : r.fresh ? "Some of the files copied so far could not be removed from the install folder."
      : "The install folder already held files, so it was left as it was.";
    end("cancelled");
  },
  closeRequested() {
    if (current === "models") {
      if (confirm("The models are still downloading. Stop and close setup?"))
        call("modelsBusy", { busy: false }).then(() => call("close"));
    } else if (confirm("Setup is still installing. Cancel it?")) {
      call("cancel");
    }
  },
};

function wire() {
  window.chrome.webview.addEventListener("message", e => {
    const m = e.data;
    if (typeof m.id === "string") {
      const p = pending.get(m.id);
      pending.delete(m.id);
      if (p) m.ok ? p.resolve(m.result) : p.reject(new Error(m.error));
    } else if (events[m.evt]) {
      events[m.evt](m.data);
    }
  });
  $("titlebar").addEventListener("mousedown", e => { if (e.button === 0 && e.target.tagName !== "BUTTON") call("drag"); });
  $("minimize").addEventListener("click", () => call("minimize"));
  $("close").addEventListener("click", () => call("close"));
  for (const b of document.querySelectorAll("button.close")) b.addEventListener("click", () => call("close"));
  document.addEventListener("click", e => {
    const a = e.target.closest("a[data-url]");
    if (!a) return;
    e.preventDefault();
    call("openExternal", { url: a.dataset.url }).catch(report);
  });

  for (const kind of ["install", "models"]) {
    $(kind + "-dir").addEventListener("change", () => check(kind));
    $("browse-" + kind).addEventListener("click", async () => {
      const title = kind === "install" ? "Choose the install folder" : "Choose the models folder";
      const path = await call("browse", { initial: $(kind + "-dir").value, title });
      if (path) { $(kind + "-dir").value = path; check(kind); }
    });
  }
  $("free-space").addEventListener("click", () => call("openStorage"));
  $("samdetect").addEventListener("change", e => { $("sam-box").hidden = !e.target.checked; });
  $("install").addEventListener("click", install);

  $("skip").addEventListener("click", () => { $("skip").hidden = true; call("skipPanel"); });
  $("cancel").addEventListener("click", () => call("cancel"));
  $("retry").addEventListener("click", downloadModels);

  $("launch-ae").addEventListener("click", () => act("launchAe", {}, $("done-message")));
  $("launch-resolve").addEventListener("click", () => act("launchResolve", {}, $("done-message")));
  $("open-guide").addEventListener("click", () => act("openGuide", {}, $("done-message")));

  $("copy").addEventListener("click", () =>
    act("copy", { text: $("fail-error").textContent + "\n\n" + $("fail-log").textContent }));
  $("show-log").addEventListener("click", () => act("showFile", { path: finished.setupLog }, $("send-result")));
  $("send").addEventListener("click", async () => {
    $("send").disabled = true;
    $("send-result").textContent = "Sending…";
    const r = await act("supportSend", { note: $("note").value, email: $("email").value }, $("send-result"));
    $("send").disabled = false;
    if (!r) return;
    $("send-result").textContent = r.ok ? `Sent. Your ticket is ${r.ticket}.` : r.error;
    $("open-logs").hidden = !r.logs;
    $("open-logs").dataset.path = r.logs || "";
    $("show-zip").hidden = !r.zip;
    $("show-zip").dataset.path = r.zip || "";
  });
  $("open-logs").addEventListener("click", e => act("openFolder", { path: e.target.dataset.path }, $("send-result")));
  $("show-zip").addEventListener("click", e => act("showFile", { path: e.target.dataset.path }, $("send-result")));
}

/** Preview: one screen, drawn with sample values, from ?screen=. */
function drawPreview() {
  const screen = new URLSearchParams(location.search).get("screen") || "welcome";
  $("version").textContent = "preview";
  drawSystem({ os: "Windows 11 Pro", cores: 16, ramGb: 63.8, gpu: "NVIDIA GeForce RTX 4080", vramGb: 16, afterEffects: 1 });
  $("install-dir").value = "C:\\Users\\you\\AppData\\Local\\Programs\\DalbeNix";
  $("models-dir").value = "D:\\DalbeNix\\models";
  $("step").textContent = "Installing ae";
  $("bar").value = $("models-bar").value = 40;
  $("skip").hidden = false;
  $("log").textContent = "12:00:01  Starting the installation process.\nengine  setting up the engine runtime";
  $("models-step").textContent = "Downloading depth.safetensors (40%)";
  $("launch-ae").hidden = $("launch-resolve").hidden = false;
  $("cancel-message").textContent = "The files copied so far were removed.";
  $("fail-error").textContent = "The folder could not be created.";
  $("fail-log").textContent = $("log").textContent;
  show($(screen) && $(screen).tagName === "SECTION" ? screen : "welcome");
}

async function start() {
  wire();
  if (preview) return drawPreview();
  info = await call("init");
  $("version").textContent = info.version + (info.testMode ? " · test mode" : "");
  $("install-dir").value = info.defaults.installDir;
  $("models-dir").value = info.defaults.modelsDir;
  show("welcome");
  call("sysinfo").then(drawSystem).catch(report);
  await check("install");
  await check("models");
  if (info.auto) await install();
}

start().catch(report);
