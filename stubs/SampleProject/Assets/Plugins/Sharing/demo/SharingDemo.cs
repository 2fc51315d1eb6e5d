// sample demo script (placeholder)
