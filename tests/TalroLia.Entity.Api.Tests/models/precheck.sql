CREATE TABLE IF NOT EXISTS public.check_log (step text, at timestamp DEFAULT now())
