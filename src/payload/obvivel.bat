@echo off
rem Opens the post-format test in its own console window.
start "Test post-formateo" powershell -NoProfile -ExecutionPolicy Bypass -File "%~dp0obvivel.ps1"
